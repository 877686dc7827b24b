/*
 * Holds the application settings, which default to Main mode and the serial port name COM3.
 */
namespace GardeLia.Models
{
    public class Settings
    {
        public WorkMode Mode { get; set; } = WorkMode.Main;
        public string ReaderPort { get; set; } = "COM3";
    }
}
