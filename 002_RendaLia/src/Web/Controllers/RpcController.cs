/*
 * Exposes an HTTP interface that uses reflection to read properties, write properties and invoke
 * functions on configuration nodes found by path. Each request gets a node host from the running
 * instance's server configuration and then works on its NodeObject. Values pass through
 * BosSerializer in both directions. Writes and function calls report the node to the injected
 * write service through MarkDirty. SetValue and CallFunction take either one request or a batch in
 * Parameters. A batch stops at its first failure, and writes made by earlier items stay applied.
 */
using BOSCommon;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Node.Common;
using BOSCommon.ValueTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RendaLia.Database.Configuration.Nodes;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace RendaLia.Web.Controllers
{
    [Route("API/RPC")]
    [ApiController]
    public class RpcController(INodeObjectWriteService nodeWriteService) : ControllerBase
    {
        /// <summary>
        /// ObjectName is the node path given to GetNode. ValueName is a property name that is
        /// matched case-sensitively in this endpoint.
        /// </summary>
        public class GetValueRequest
        {
            public required string ObjectName { get; set; }

            public required string ValueName { get; set; }
        }

        [HttpPost("GetValue")]
        [Authorize(AuthenticationSchemes = "RPCAuthentication")]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetValueAsync(
            [FromBody] GetValueRequest request
        ) {
            if (request == null)
            {
                return BadRequest("Request cannot be null.");
            }

            var value = GetValueFromConfiguration(request.ObjectName, request.ValueName);

            // A missing node, a missing property, a property holding null and any reflection
            // failure all end up here as 404.
            if (value is null)
            {
                return NotFound("Value not found.");
            }

            // The serialized value goes back as a raw binary stream rather than JSON.
            var stream = await BosSerializer.SerializeToStreamAsync(value);

            return File(stream, "application/octet-stream");
        }

        private static object GetValueFromConfiguration(string nodePath, string valueName)
        {
            var nodeHost = BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Configuration.GetNode(nodePath, true);

            if (nodeHost is null)
            {
                return null;
            }

            try
            {
                // GetProperty with only a name matches public properties case-sensitively, unlike
                // the IgnoreCase lookup in SetValueInternal. An AmbiguousMatchException is turned
                // into null by the catch below.
                var property = nodeHost.NodeObject.GetType().GetProperty(valueName);
                return property?.GetValue(nodeHost.NodeObject);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public class SetValueRequest
        {
            public required string ObjectName { get; set; }

            public required string ValueName { get; set; }

            /// <summary>
            /// Value is text in BosSerializer form, converted to the target property's declared
            /// type.
            /// </summary>
            public required string Value { get; set; }

            /// <summary>
            /// When this is non-empty, the outer request's own ObjectName, ValueName and Value are
            /// not applied.
            /// </summary>
            public SetValueRequest[]? Parameters { get; set; }
        }
        [HttpPost("SetValue")]
        [Authorize(AuthenticationSchemes = "RPCAuthentication")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public IActionResult SetValue(
            [FromBody] SetValueRequest request
        ) {
            if (request == null)
            {
                return BadRequest("Request cannot be null.");
            }

            try
            {
                // Batch results are returned in the same order as Parameters.
                if (request.Parameters != null && request.Parameters.Length > 0)
                {
                    var results = new List<object>();

                    foreach (var data in request.Parameters)
                    {
                        results.Add(SetValueInternal(data));
                    }

                    return Ok(results);
                }

                var result = SetValueInternal(request);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Every failure, including the ArgumentException validation errors, becomes a 400
                // carrying only the exception message.
                return BadRequest(ex.Message);
            }
        }

        private object SetValueInternal(SetValueRequest data)
        {
            if (string.IsNullOrWhiteSpace(data.ObjectName))
            {
                throw new ArgumentException("objectName is required");
            }

            if (string.IsNullOrWhiteSpace(data.ValueName))
            {
                throw new ArgumentException("valueName is required");
            }

            var nodeHost = BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Configuration.GetNode(data.ObjectName, true);

            if (nodeHost is null)
            {
                throw new Exception("Object not found.");
            }

            var nodeObject = nodeHost.NodeObject;

            // IgnoreCase lets a name such as "speed" match a property "Speed".
            System.Reflection.PropertyInfo property =
                nodeObject.GetType().GetProperty(
                    data.ValueName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase
                );

            if (property == null)
            {
                throw new Exception("Value not found.");
            }

            if (!property.CanWrite)
            {
                throw new Exception("Unable to write value.");
            }

            var type = property.PropertyType;
            // If deserialization fails, it throws and the caller receives a 400.
            var valueToSet = BosSerializer.Deserialize(data.Value, type);
            property.SetValue(nodeObject, valueToSet);
            // Id! assumes the node host has an Id. On a null Id, .Value throws
            // InvalidOperationException after the value has already been set.
            nodeWriteService.MarkDirty(nodeHost.Id!.Value, nodeObject);

            // Returns the value read back after the write, so a setter that adjusts its input is
            // reflected in the response.
            return property.GetValue(nodeObject);
        }

        public class CallFunctionRequest
        {
            public required string ObjectName { get; set; }

            public required string FunctionName { get; set; }

            /// <summary>
            /// Holds one serialized string per function parameter, matched by position.
            /// </summary>
            public string[]? Value { get; set; }

            public CallFunctionRequest[]? Parameters { get; set; }
        }

        [HttpPost("CallFunction")]
        [Authorize(AuthenticationSchemes = "RPCAuthentication")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public IActionResult CallFunction(
            [FromBody] CallFunctionRequest request
        ) {
            if (request == null)
            {
                return BadRequest("Request cannot be null.");
            }

            try
            {
                if (request.Parameters != null && request.Parameters.Length > 0)
                {
                    var results = new List<object>();

                    foreach (var data in request.Parameters)
                    {
                        results.Add(CallFunctionInternal(data));
                    }

                    return Ok(results);
                }

                var result = CallFunctionInternal(request);

                return Ok(result);
            }
            catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }

        private object CallFunctionInternal(CallFunctionRequest data)
        {
            if (string.IsNullOrWhiteSpace(data.ObjectName))
            {
                throw new ArgumentException("objectName is required");
            }

            if (string.IsNullOrWhiteSpace(data.FunctionName))
            {
                throw new ArgumentException("functionName is required");
            }

            var nodeHost = BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Configuration.GetNode(data.ObjectName, true);

            if (nodeHost is null)
            {
                throw new Exception("Object not found.");
            }

            var parameters = nodeHost.GetFunctionParameters(data.FunctionName);

            // When there is no parameter list, the function is called with an empty argument
            // array.
            var args = parameters != null
                ? new object[parameters.Length]
                : [];

            if (parameters != null) {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    
                    // Positions with no supplied value stay null. For example, three parameters
                    // and a Value of length 1 give args [v0, null, null].
                    if (data.Value != null && i < data.Value.Length)
                    {
                        // Any type name that contains CMString's name is deserialized as a string
                        // and then wrapped in a CMString.
                        if (!string.IsNullOrEmpty(p.Type) && p.Type.Contains(nameof(CMString)))
                        {
                            var strBase = BosSerializer.Deserialize(data.Value[i], typeof(string));
                            args[i] = new CMString(strBase?.ToString());
                        } else {
                            // A non-empty type is resolved by name with Type.GetType; an empty
                            // type falls back to object.
                            var paramType = !string.IsNullOrEmpty(p.Type) ? Type.GetType(p.Type) : typeof(object);
                            args[i] = BosSerializer.Deserialize(data.Value[i], paramType);
                        }
                    }
                }
            }

            var result = nodeHost.CallFunction(data.FunctionName, args);
            // The node is marked dirty after every successful call, whether or not the function
            // changed anything.
            nodeWriteService.MarkDirty(nodeHost.Id!.Value, nodeHost.NodeObject);

            // A non-null result is returned in BosSerializer's serialized form inside the OK
            // response.
            if (result != null)
            {
                var res = BosSerializer.Serialize(result);
                return res;
            }

            return null;
        }
        
    }
}
