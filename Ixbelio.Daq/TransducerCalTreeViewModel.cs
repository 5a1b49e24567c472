/*
 * Calibration tree node for one transducer: named by serial number, plus " - " and the user string
 * when present; the parent goes to the base.
 */
namespace Ixbelio.Daq
{
    public class TransducerCalTreeViewModel : CalTreeViewModel
    {
        public TransducerCalTreeViewModel(Transducer transducer, CheckedTreeViewItemViewModel parent)
            : base(parent)
        {
            Transducer = transducer;

            Name = Transducer.HasUserString ? string.Format("{0} - {1}", Transducer.SerialNumber, Transducer.UserString) : Transducer.SerialNumber;
        }

        public Transducer Transducer { get; private set; }
    }
}
