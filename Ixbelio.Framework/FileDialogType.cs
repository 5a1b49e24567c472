/*
 * Selects which dialog WindowController.CreateFileDialog builds: open or save.
 */
namespace Ixbelio.Framework
{
    public enum FileDialogType
    {
        Open,
        Save
    }
}
