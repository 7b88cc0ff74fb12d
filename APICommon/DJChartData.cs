// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon
{
    public class DJChartData
    {
        public string DJ { get; set; }
        public string Name { get; set; }
        public List<string> Genres { get; set; }
        public string Id { get; set; }
    }
}
