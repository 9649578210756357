/*
 * Exposes RPC endpoints that read, write and invoke members on configuration nodes looked up by
 * object name. Each public method accepts either one request or a batch in its parameters array. A
 * batch is processed element by element and answered as a list in the same order, and the batch
 * elements' own parameters arrays are not examined. Errors in setting values or calling functions
 * come back as marker strings inside the result instead of as exceptions.
 */
using BOSCommon;
using BOSCommon.Attributes;
using BOSCommon.Extensions;
using BOSCommon.Helpers;
using BOSCommon.Services.Http;
using BOSCommon.Services.Params;
using BOSCommon.Services.Result;
using BOSCommon.ValueTypes;
using RendaLia.Http.Attributes;
using System;
using System.Collections.Generic;
using System.IO;

namespace RendaLia.Http
{
    public class APIRPC : ServiceBase
    {
        public override string BasePath => "API/RPC";

        /// <summary>
        /// GetValue returns a serialized stream, while SetValue and CallFunction wrap their results
        /// in WebResultOK.
        /// </summary>
        [AuthorizeRPC]
        public Stream GetValue(GetValueParams data)
        {
            if (data.parameters != null)
            {
                List<object> temp = new(data.parameters.Length);
                foreach (GetValueParams value in data.parameters)
                {
                    temp.Add(GetValues(value));
                }
                return BOSCommon.Helpers.Serialization.JSSer.SerializeStreamJ(temp);
            }

            return BOSCommon.Helpers.Serialization.JSSer.SerializeStreamJ(GetValues(data));
        }

        [AuthorizeRPC]
        public WebResult SetValue(SetValueParams data)
        {
            if (data.parameters != null)
            {
                List<object> temp = new(data.parameters.Length);
                foreach (SetValueParams value in data.parameters)
                {
                    temp.Add(SetValues(value));
                }
                return new WebResultOK(temp);
            }

            return new WebResultOK(SetValues(data));
        }

        [AuthorizeRPC]
        public WebResult CallFunction(CallFunctionParams data)
        {
            if (data.parameters != null)
            {
                List<object> temp = new(data.parameters.Length);
                foreach (CallFunctionParams value in data.parameters)
                {
                    temp.Add(CallFunctions(value));
                }
                return new WebResultOK(temp);
            }

            return new WebResultOK(CallFunctions(data));
        }

        /// <summary>
        /// There is no try block here, so a failing lookup propagates to the caller instead of
        /// becoming a marker string.
        /// </summary>
        private object GetValues(GetValueParams data)
        {
            BOSCommon.Node.Common.NodeHost node = Server.Configuration.GetNode(data.objectName);
            return GetSettingOrValue(node, data.valueName);
        }

        private object CallFunctions(CallFunctionParams data)
        {
            try
            {
                BOSCommon.Node.Common.NodeHost node = Server.Configuration.GetNode(data.objectName);
                BOSCommon.Node.Attributes.ParameterTypeInfo[] pars = node.GetFunctionParameters(data.functionName);
                // The array length follows the function's declared parameters, not the supplied
                // values. With three declared and two supplied, the third entry stays null, and
                // any extra supplied values are ignored.
                object[] parameters = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                {
                    BOSCommon.Node.Attributes.ParameterTypeInfo info = pars[i];
                    if (i < data.value.Length)
                    {
                        // A type name containing CMString is deserialized as a plain string and
                        // wrapped in a new CMString. Every other type is resolved by name with
                        // Type.GetType.
                        if (info.Type.Contains(nameof(CMString)))
                        {
                            object temp = BOSCommon.Helpers.Serialization.JSSer.Deserialize(data.value[i], typeof(string));
                            parameters[i] = new CMString(temp.ToString());
                        }
                        else
                        {
                            parameters[i] = BOSCommon.Helpers.Serialization.JSSer.Deserialize(data.value[i], System.Type.GetType(info.Type));
                        }
                    }
                }
                object result = node.CallFunction(data.functionName, parameters);
                // A non-null result is returned as its JSON text, so the response carries a
                // string, not the object itself.
                return result == null ? null : BOSCommon.Helpers.Serialization.JSSer.Serialize(result);
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, follows the marker.
                return "[ErrorCallingFunction] " + ex;
            }
        }

        private object SetValues(SetValueParams data)
        {
            try
            {
                BOSCommon.Node.Common.NodeHost node = Server.Configuration.GetNode(data.objectName);
                // The current value is read only to learn its runtime type for deserialization. A
                // null current value leaves no type to use and yields the error marker.
                object value = GetSettingOrValue(node, data.valueName);
                if (value != null)
                {
                    object setValue = BOSCommon.Helpers.Serialization.JSSer.Deserialize(data.value, value.GetType());
                    // Success is reported as null and failure as the marker string.
                    return (SetSettingOrValue(node, data.valueName, setValue) != null) ? null : "[ErrorSettingValue]";
                }

                return "[ErrorSettingValue]";
            }
            catch (Exception ex)
            {
                return "[ErrorSettingValue]" + ex;
            }
        }
    }
}
