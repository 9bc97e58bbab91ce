// Stand-in for the EasyPipes named-pipe RPC library (not served on NuGet): a Server hosts an
// interface implementation under a pipe name, a Client returns a proxy of that interface whose
// calls go over System.IO.Pipes, one call per connection, with arguments and results as JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace EasyPipes
{
    internal class Call
    {
        public string Service;
        public string Method;
        public object[] Args;
    }

    internal class Reply
    {
        public object Result;
        public string Error;
    }

    internal static class Wire
    {
        public static void Write(Stream pipe, object message)
        {
            var writer = new BinaryWriter(pipe);
            writer.Write(JsonConvert.SerializeObject(message));
            writer.Flush();
        }

        public static T Read<T>(Stream pipe)
        {
            return JsonConvert.DeserializeObject<T>(new BinaryReader(pipe).ReadString());
        }

        public static object Convert(object value, Type type)
        {
            return value == null ? null : JToken.FromObject(value).ToObject(type);
        }
    }

    public class Server
    {
        private readonly string pipeName;
        private readonly Dictionary<string, object> services = new Dictionary<string, object>();

        public Server(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Services are found by the interface's full name, so both sides must compile the same
        /// interface.
        /// </summary>
        public void RegisterService<T>(T instance)
        {
            services[typeof(T).FullName] = instance;
        }

        /// <summary>
        /// Accepts connections on a background thread; each one is served on the thread pool.
        /// </summary>
        public void Start()
        {
            new Thread(() =>
            {
                while (true)
                {
                    var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    pipe.WaitForConnection();
                    ThreadPool.QueueUserWorkItem(_ => Serve(pipe));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                var reply = new Reply();
                try
                {
                    var call = Wire.Read<Call>(pipe);
                    object service = services[call.Service];
                    MethodInfo method = service.GetType().GetInterfaces().First(i => i.FullName == call.Service)
                        .GetMethods().First(m => m.Name == call.Method && m.GetParameters().Length == call.Args.Length);
                    var args = method.GetParameters().Select((p, i) => Wire.Convert(call.Args[i], p.ParameterType)).ToArray();
                    reply.Result = method.Invoke(service, args);
                }
                catch (Exception e)
                {
                    reply.Error = (e.InnerException ?? e).Message;
                }
                Wire.Write(pipe, reply);
            }
        }
    }

    public class Client
    {
        private readonly string pipeName;

        public Client(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public T GetServiceProxy<T>()
        {
            T proxy = DispatchProxy.Create<T, PipeProxy>();
            ((PipeProxy)(object)proxy).Target = (pipeName, typeof(T).FullName);
            return proxy;
        }
    }

    /// <summary>
    /// Each call connects, sends the call, waits for the reply and closes. A server that is not up
    /// within 5 s, or a call that failed on the server, throws here.
    /// </summary>
    public class PipeProxy : DispatchProxy
    {
        internal (string Pipe, string Service) Target;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            using (var pipe = new NamedPipeClientStream(".", Target.Pipe, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                Wire.Write(pipe, new Call { Service = Target.Service, Method = targetMethod.Name, Args = args });
                var reply = Wire.Read<Reply>(pipe);
                if (reply.Error != null)
                    throw new InvalidOperationException(reply.Error);
                return targetMethod.ReturnType == typeof(void) ? null : Wire.Convert(reply.Result, targetMethod.ReturnType);
            }
        }
    }
}
