/*
 * Groups one LED's results across all cameras. The constructor adds one FailedLEDS per camera,
 * with camera ids 0 to camsNum-1, and each entry reads "??" until it is updated. The group's own
 * Message starts as "Warning".
 */
namespace MTDiagnosticTool
{
    using System.Collections.ObjectModel;
    


    public class FailedLedInCamerasView
    {

       
        private string message;
        private string name;
        private int id;
        private ObservableCollection<FailedLEDS> leds = new ObservableCollection<FailedLEDS>();
        private int camsNum;

        public FailedLedInCamerasView(int id, int camsNum)
        {
            this.message = "Warning";
            this.id = id;
            this.camsNum = camsNum;


            // A camsNum of 0 or less leaves Leds empty.
            for (int i = 0; i < camsNum; i++)
            {
                leds.Add(new FailedLEDS(i));
            }
        }




        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        /// <summary>
        /// The getter builds the name from Id and ignores the stored name: Id 3 gives " Led 3".
        /// </summary>
        public string Name
        {
            get { return " Led " + this.Id; }
            set { name = value; }
        }
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        public ObservableCollection<FailedLEDS> Leds
        {
            get { return leds; }
            set { leds = value; }
        }
    }

}
