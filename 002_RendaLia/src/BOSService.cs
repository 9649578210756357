/*
 * Runs the already built web host as a Windows service. Start first passes the service's start
 * parameters through the program's switch handler and then starts the host; stop and system
 * shutdown both stop it.
 */
using RendaLia.Helpers;

using Microsoft.AspNetCore.Builder;

using System.ServiceProcess;

namespace RendaLia;

public class BOSService : ServiceBase
{

    private readonly WebApplication _host;
    public BOSService(WebApplication host)
    {
        _host = host;
        ServiceName = "RenriLia bOS Service";
        CanPauseAndContinue = false;
        CanHandleSessionChangeEvent = false;
        CanShutdown = true;
        CanStop = true;
        CanHandlePowerEvent = false;
    }
    
    protected override void OnStart(string[] args)
    {
        // ServiceBase callbacks are synchronous, so each async call is waited on here.
        Program.HandleArgumentsAsync(args).GetAwaiter().GetResult();
        _host.StartAsync().GetAwaiter().GetResult();
    }

    protected override void OnStop()
    {
        _host.StopAsync().GetAwaiter().GetResult();
    }

    protected override void OnShutdown()
    {
        OnStop();
    }
}
