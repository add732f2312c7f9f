// Stand-in for the operator GUI program. It only publishes the remote object that the receive
// service sends its commands to (ipc://asmExternalRemote/asmExternalMessage) and runs until ended.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Lorvolin.Bus.Asx.Gui.AsmExternalRemoteObject;

namespace GuiStandIn
{
    static class Program
    {
        static void Main()
        {
            // Mono's IPC channel is not securable, so it is registered without security there.
            IChannel channel = new IpcServerChannel("asmExternalRemote");
            ChannelServices.RegisterChannel(channel, channel is ISecurableChannel);
            RemotingServices.Marshal(new AsmExternalRemoteObject(), "asmExternalMessage");
            Console.WriteLine("GUI stand-in ready");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
