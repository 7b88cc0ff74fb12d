// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon
{
    public class OperationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
