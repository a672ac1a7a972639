/*
 * Carries the details of one HTTP exchange to HttpStateChanged handlers on ProgressInvoker. Time
 * holds the measured duration.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ojo3Utility.Apps
{
    /// <summary>応答やメッセージの情報</summary>
    public class HttpStateEventArgs : EventArgs
    {
        public string Message { get; set; }
        public DateTime Date { get; set; }
        public Time Time { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public HttpMethod Method { get; set; }
        public string Path { get; set; }
        public string Host { get; set; }
    }
}
