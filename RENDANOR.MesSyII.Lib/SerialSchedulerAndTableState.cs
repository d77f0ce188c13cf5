/*
 * Assigns a scheduler state to one table of a serial controller; defaults are Serial1, table 0 and
 * StartAfterCompleted.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class SerialSchedulerAndTableState
    {
        public SerialController SerialController;
        public byte TableIndex;
        public SerialSchedulerState State;

        public SerialSchedulerAndTableState()
        {
            this.SerialController = SerialController.Serial1;
            this.TableIndex = 0;
            this.State = SerialSchedulerState.StartAfterCompleted;
        }
    }
}
