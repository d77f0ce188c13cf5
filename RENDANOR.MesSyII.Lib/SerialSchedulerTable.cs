/*
 * Lists the scheduler messages of one table on a serial controller; a new instance uses Serial1,
 * table 0 and an empty, non-null list.
 */
using System.Collections.Generic;

namespace RENDANOR.MesSyII.Lib
{
    public class SerialSchedulerTable
    {
        public SerialController SerialController;
        public byte TableIndex;
        public List<SerialSchedulerMessage> Messages;

        public SerialSchedulerTable()
        {
            this.SerialController = SerialController.Serial1;
            this.TableIndex = 0;
            this.Messages = new List<SerialSchedulerMessage>();
        }
    }
}
