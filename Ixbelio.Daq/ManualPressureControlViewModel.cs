/*
 * Pressure step where the operator sets the pressure by hand. Continue marks AtPressure and closes
 * the view, Abort closes without marking it, and Dispose has nothing to release.
 */
namespace Ixbelio.Daq
{
    using Measurement;

    public class ManualPressureControlViewModel : PressureControlViewModel
    {
        public ManualPressureControlViewModel(Pressure pressure)
            : base(pressure)
        {
            Name = "Set pressure";
        }

        protected override void Continue()
        {
            AtPressure = true;
            CloseViewCommand.Execute(null);
        }

        public override void Dispose()
        {
            // Do nothing
        }

        public override void Abort()
        {
            CloseViewCommand.Execute(null);
        }
    }
}
