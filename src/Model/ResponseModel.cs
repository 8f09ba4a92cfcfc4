namespace FendaNo.Model
{
    /// <summary>
    /// The backend's reply envelope. Data holds the payload as read by System.Text.Json (a
    /// JsonElement); callers parse Data.ToString() into their model.
    /// </summary>
    public class ResponseModel
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public string Result { get; set; }
        public object Data { get; set; }
    }
}
