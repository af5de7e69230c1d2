/*
 * Event payload that pairs a token and a data string with the result of an UploadValues
 * completion.
 */
using System;
using System.Net;

namespace Caltafen.WebClient
{
    public class CompletePOST : EventArgs
    {
        public string Token { get; set; }
        public UploadValuesCompletedEventArgs EventInfo { get; set; }
        public string Data { get; set; }
    }
}
