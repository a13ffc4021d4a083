/*
 * A plain data record: an integer ID plus string fields, including the creation date, all publicly
 * settable, with an empty constructor.
 */
namespace JALREREN.Electron.Wrapper.Manager
{
    public class MaintenanceLog    
    {
        public int ID { get; set; }
        public string Title {get; set;}
	public string MeterPartNumber{ get; set; }
        public string SerialNumber{ get; set; }
        public string CableResistance{ get; set; }
        public string CreationDate{ get; set; }
        public MaintenanceLog()
        {

        }
    }
    
}
