/*
 * A flat record of one caught exception, with the user and device it happened on.
 */
namespace FendaNo.Model
{
    public class ExceptionLog
    {
        public int UserId { get; set; }
        public string DeviceType { get; set; }
        public string DeviceModel { get; set; }
        public string ExceptionMethod { get; set; }
        public string ExceptionDetail { get; set; }
    }
}
