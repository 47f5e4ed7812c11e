/*
 * Carries the error text that ApiManager sends through its ErrorRaised event.
 */
using System;

namespace Jalnovel.Apps.ToolTagManager.Service
{
    public class ApiErrorEventArgs : EventArgs
    {
        public ApiErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
