// PLACEHOLDER: to be written for real
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using APICommon.Common;

namespace APICommon
{
    public class ApplicationInstanceEntity
    {
        public ApplicationInstanceEntity(string platformIdentifier, string version, string salt) { }
    }
}
