/*
 * Drives the Alexa and Google smart-home controllers directly on a configuration tree in a
 * temporary database. Each test adds a lamp under Devices and an API node under General\API,
 * stores them and reloads the tree, then passes request bodies and reads the JSON replies. The
 * tests check discovery and sync, commands that switch the lamp's Power, state reports, and the
 * error replies to unknown endpoints, unsupported directives and unsupported intents.
 */
using BOSAlexa;
using BOSCommon.Node.Attributes;
using BOSCommon.Node.Common;
using BOSGoogleSmartHome;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Database.Configuration.Values;
using RendaLia.Web.Controllers;

namespace RendaLia.Tests;

/// <summary>
/// A device node with a switch, for the smart-home tests.
/// </summary>
public class TestLamp : NodeBase
{
    /// <summary>
    /// Power is the only value the tests switch through the APIs and read back through LampPower.
    /// </summary>
    [NodeValue]
    public bool Power { get; set; }
}

public sealed class SmartHomeTests : ConfigurationTreeTestBase
{
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // Loads the default tree that the base class stored, so GetNode can find Devices and
        // General\API.
        _server.Configuration = await _nodes.LoadNodesAsync(_server, CancellationToken.None);
    }

    /// <summary>
    /// Adds a lamp at Devices\Lamp and the API node, stores them and loads the configuration again.
    /// </summary>
    private async Task<string> AddLampAndApiAsync(string name, NodeBase api)
    {
        var root = _server.Configuration;
        // Both parents must already exist in the loaded tree; the API node takes the name it is
        // given.
        foreach (var (parent, host) in new[] { ("Devices", new NodeHost { Name = "Lamp", NodeObject = new TestLamp() }), (@"General\API", new NodeHost { Name = name, NodeObject = api }) })
        {
            host.Guid = Guid.NewGuid();
            host.Parent = root.GetNode(parent)!;
            host.Parent.Nodes.Add(host);
            await _nodes.AddNewNodeAsync(host, CancellationToken.None);
        }
        // Reloaded so that the controllers see the stored nodes; the lamp's Guid serves as both
        // the endpoint id and the device id.
        _server.Configuration = await _nodes.LoadNodesAsync(_server, CancellationToken.None);
        return _server.Configuration.GetNode(@"Devices\Lamp")!.Guid.ToString();
    }

    private bool LampPower => ((TestLamp)_server.Configuration.GetNode(@"Devices\Lamp")!.NodeObject).Power;

    private static T WithBody<T>(T controller, string body) where T : ControllerBase
    {
        // The body is supplied through a default HttpContext with a memory stream as the request
        // body.
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = new DefaultHttpContext { Request = { Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body)) } }
        };
        return controller;
    }

    private Task<IActionResult> AlexaAsync(string body) => WithBody(new AlexaController(_server), body).AlexaV3Async();

    private Task<IActionResult> GoogleAsync(string body) => WithBody(new GoogleHomeController(_server), body).SmartHomeAsync();

    private static JObject Json(IActionResult result) => JObject.Parse(Assert.IsType<ContentResult>(result).Content!);

    /// <summary>
    /// With $$$ the doubled braces stay literal JSON; the spaces in "} } }" keep three closing
    /// braces from ending an interpolation. Discovery sends an empty endpointId.
    /// </summary>
    private static string Directive(string ns, string name, string endpointId = "") =>
        $$$"""{"directive":{"header":{"namespace":"{{{ns}}}","name":"{{{name}}}","payloadVersion":"3","messageId":"m","correlationToken":"c"},"endpoint":{"scope":{"type":"BearerToken","token":"t"},"endpointId":"{{{endpointId}}}"},"payload":{} } }""";

    [Fact]
    public async Task AlexaDiscoversTurnsOnAndReportsTheExposedNode()
    {
        // With no Alexa API node in the tree, the controller answers NotFound.
        Assert.IsType<NotFoundObjectResult>(await AlexaAsync(Directive("Alexa.Discovery", "Discover")));
        // Of the three paths only the lamp is discovered: "devices\lamp" matches despite its case,
        // and the other two give no endpoint.
        var id = await AddLampAndApiAsync("Alexa", new Alexa { ExposedNodes = { @"devices\lamp", @"General\Time", @"Devices\Gone" } });
        // A directive without header or endpoint is a BadRequest.
        Assert.IsType<BadRequestObjectResult>(await AlexaAsync("""{"directive":{"payload":{}}}"""));

        var endpoint = Assert.Single(Json(await AlexaAsync(Directive("Alexa.Discovery", "Discover")))["event"]!["payload"]!["endpoints"]!);
        Assert.Equal(id, (string)endpoint["endpointId"]);
        Assert.Equal("Lamp", (string)endpoint["friendlyName"]);

        // TurnOn switches Power on, and the response echoes the correlation token "c".
        var response = Json(await AlexaAsync(Directive("Alexa.PowerController", "TurnOn", id)));
        Assert.Equal("Response", (string)response["event"]!["header"]!["name"]);
        Assert.Equal("c", (string)response["event"]!["header"]!["correlationToken"]);
        Assert.True(LampPower);

        var report = Json(await AlexaAsync(Directive("Alexa", "ReportState", id)));
        Assert.Equal("StateReport", (string)report["event"]!["header"]!["name"]);
        // ReportState reads Power back as ON.
        Assert.Equal("ON", (string)report["context"]!["properties"]![0]!["value"]);
    }

    [Theory]
    [InlineData("Alexa.PowerController", "TurnOn", "nobody", "NO_SUCH_ENDPOINT")]
    [InlineData("Alexa.BrightnessController", "SetBrightness", null, "INVALID_DIRECTIVE")]
    public async Task AlexaAnswersWhatItCannotDoWithAnErrorResponse(string ns, string name, string endpointId, string type)
    {
        // The request is either an unknown endpoint id or a brightness directive that the on/off
        // lamp cannot take; a null endpointId means the lamp's own id.
        var id = await AddLampAndApiAsync("Alexa", new Alexa { ExposedNodes = { @"Devices\Lamp" } });

        var error = Json(await AlexaAsync(Directive(ns, name, endpointId ?? id)))["event"]!;
        Assert.Equal("ErrorResponse", (string)error["header"]!["name"]);
        Assert.Equal(type, (string)error["payload"]!["type"]);
        // An error leaves Power off.
        Assert.False(LampPower);
    }

    [Fact]
    public async Task GoogleSyncsExecutesAndQueriesTheExposedNode()
    {
        const string sync = """{"requestId":"r1","inputs":[{"intent":"action.devices.SYNC"}]}""";
        // Before the Google node exists, SYNC gets NotFound; afterwards an empty inputs array with
        // no requestId gets BadRequest.
        Assert.IsType<NotFoundObjectResult>(await GoogleAsync(sync));
        var id = await AddLampAndApiAsync("Google Smart Home", new GoogleSmartHome { ExposedNodes = { @"Devices\Lamp" } });
        Assert.IsType<BadRequestObjectResult>(await GoogleAsync("""{"inputs":[]}"""));

        var device = Assert.Single(Json(await GoogleAsync(sync))["payload"]!["devices"]!);
        Assert.Equal(id, (string)device["id"]);
        // The lamp syncs with the OnOff trait first.
        Assert.Equal("action.devices.traits.OnOff", (string)device["traits"]![0]);

        var execute = Json(await GoogleAsync($$$"""
            {"requestId":"r2","inputs":[{"intent":"action.devices.EXECUTE","payload":{"commands":[{"devices":[{"id":"{{{id}}}"},{"id":"nobody"}],
             "execution":[{"command":"action.devices.commands.OnOff","params":{"on":true}}]}]}}]}
            """));
        Assert.Equal("r2", (string)execute["requestId"]);
        var results = execute["payload"]!["commands"]!;
        // There is one result per device, in order: the lamp succeeds, and the unknown id gets
        // ERROR with deviceNotFound.
        Assert.Equal(["SUCCESS", "ERROR"], results.Select(x => (string)x["status"]!));
        Assert.Equal("deviceNotFound", (string)results[1]!["errorCode"]);
        Assert.True(LampPower);

        var query = Json(await GoogleAsync($$$"""{"requestId":"r3","inputs":[{"intent":"action.devices.QUERY","payload":{"devices":[{"id":"{{{id}}}"}]}}]}"""));
        // QUERY keys its devices by id and reports on as true.
        Assert.True((bool)query["payload"]!["devices"]![id]!["on"]!);
    }

    /// <summary>
    /// A brightness command gets functionNotSupported; OnOff whose params hold only brightness and
    /// no "on" gets protocolError. Either way Power stays off.
    /// </summary>
    [Theory]
    [InlineData("action.devices.commands.BrightnessAbsolute", "functionNotSupported")]
    [InlineData("action.devices.commands.OnOff", "protocolError")]
    public async Task GoogleRefusesOtherCommandsAndIntents(string command, string errorCode)
    {
        var id = await AddLampAndApiAsync("Google Smart Home", new GoogleSmartHome { ExposedNodes = { @"Devices\Lamp" } });

        var execute = Json(await GoogleAsync($$$"""
            {"requestId":"r","inputs":[{"intent":"action.devices.EXECUTE","payload":{"commands":[{"devices":[{"id":"{{{id}}}"}],"execution":[{"command":"{{{command}}}","params":{"brightness":50}}]}]}}]}
            """));
        Assert.Equal(errorCode, (string)execute["payload"]!["commands"]![0]!["errorCode"]);
        Assert.False(LampPower);

        // An intent the controller does not handle, here DISCONNECT, answers notSupported.
        var other = Json(await GoogleAsync("""{"requestId":"r","inputs":[{"intent":"action.devices.DISCONNECT"}]}"""));
        Assert.Equal("notSupported", (string)other["payload"]!["errorCode"]);
    }
}
