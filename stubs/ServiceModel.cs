// Stands in for WCF's named-pipe duplex transport and caller identity, which Mono lacks: Mono has no named-pipe
// duplex session channel, and its ServiceSecurityContext.Current is always null, so no call could pass the
// service's security check. Calls travel as length-prefixed frames over a System.IO.Pipes pipe (a unix socket).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Threading;

namespace System.ServiceModel
{
    public enum InstanceContextMode
    {
        PerSession
    }

    public enum ConcurrencyMode
    {
        Multiple
    }

    public sealed class ServiceContractAttribute : Attribute
    {
        public Type CallbackContract { get; set; }
    }

    public sealed class OperationContractAttribute : Attribute
    {
        public bool IsOneWay { get; set; }
    }

    /// <summary>
    /// Neither setting is read by this stub. ServiceHost always makes one service object per
    /// connection and runs each call on its own thread. That matches WCF with PerSession and
    /// Multiple, the only members these enums have.
    /// </summary>
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
        public ConcurrencyMode ConcurrencyMode { get; set; }
    }

    public sealed class NetNamedPipeBinding
    {
        /// <summary>
        /// Stored but never read in this stub. In WCF it sets how long a session may stay idle
        /// before it is dropped.
        /// </summary>
        public TimeSpan ReceiveTimeout { get; set; }
    }

    // Mono's remoting refuses to pass on an exception whose type is not [Serializable].
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    [Serializable]
    public class FaultException : CommunicationException
    {
        public FaultException(string message) : base(message)
        {
        }
    }

    public sealed class ServiceSecurityContext
    {
        public static ServiceSecurityContext Current => OperationContext.Current?._channel?.Security;

        public WindowsIdentity WindowsIdentity { get; internal set; }
    }

    public sealed class OperationContext
    {
        [ThreadStatic]
        private static OperationContext _current;
        internal readonly PipeChannel _channel;

        internal OperationContext(PipeChannel channel)
        {
            _channel = channel;
        }

        public static OperationContext Current { get => _current; set => _current = value; }

        public MessageHeaders IncomingMessageHeaders { get; } = new MessageHeaders();

        public MessageHeaders OutgoingMessageHeaders { get; } = new MessageHeaders();

        public T GetCallbackChannel<T>()
        {
            return (T)_channel.GetTransparentProxy();
        }
    }

    public class ServiceHost
    {
        private readonly Type _serviceType;
        private readonly string _pipeName;
        private readonly List<PipeChannel> _sessions = new List<PipeChannel>();
        private Type _contract;
        private NamedPipeServerStream _listener;
        private bool _aborted;

        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            _serviceType = serviceType;
            _pipeName = PipeChannel.PipeName(baseAddresses[0]);
        }

        /// <summary>
        /// Only the contract is kept. The binding and address are ignored here, unlike WCF, where
        /// they set the endpoint's transport and its address relative to the base address.
        /// </summary>
        public void AddServiceEndpoint(Type contract, NetNamedPipeBinding binding, string address)
        {
            _contract = contract;
        }

        public void Open()
        {
            _listener = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipeName), 511);
            PipeChannel.Run(Listen);
        }

        public void Abort()
        {
            lock (_sessions)
            {
                _aborted = true;
                _listener?.Dispose();
                _sessions.ForEach(s => s.Close());
            }
        }

        // Serves one connection, after opening the pipe anew for the next.
        private void Listen()
        {
            NamedPipeServerStream pipe = _listener;
            try
            {
                pipe.WaitForConnection();
            }
            catch (Exception)
            {
                return;
            }
            lock (_sessions)
            {
                if (_aborted)
                {
                    pipe.Dispose();
                    return;
                }
                Type callback = _contract.GetCustomAttribute<ServiceContractAttribute>().CallbackContract ?? typeof(IClientChannel);
                _sessions.RemoveAll(s => s._ended);
                _sessions.Add(new PipeChannel(callback, pipe, _contract, Activator.CreateInstance(_serviceType, true)));
                Open();
            }
        }

        // Any user may connect (the socket is made with the umask), as to a WCF pipe; the service checks the caller.
        [DllImport("libc")]
        private static extern int chmod(string path, int mode);
    }

    // One end of a connection: a proxy of the outgoing contract that also serves the incoming one. The service runs
    // each call on its own thread; a client runs callbacks one at a time, in order, off its reading thread.
    internal sealed class PipeChannel : RealProxy, IRemotingTypeInfo
    {
        private readonly PipeStream _pipe;
        private readonly Type _incoming;
        private readonly object _target;
        private readonly BlockingCollection<Action> _queue;
        private readonly Dictionary<int, BinaryReader> _replies = new Dictionary<int, BinaryReader>();
        private readonly Dictionary<string, EventHandler> _events = new Dictionary<string, EventHandler>();
        private int _lastId;
        internal bool _ended;
        internal ServiceSecurityContext Security;

        internal PipeChannel(Type outgoing, PipeStream pipe, Type incoming, object target) : base(outgoing)
        {
            _pipe = pipe;
            _incoming = incoming;
            _target = target;
            if (pipe is NamedPipeServerStream server)
            {
                try
                {
                    Security = new ServiceSecurityContext { WindowsIdentity = new WindowsIdentity(server.GetImpersonationUserName()) };
                }
                catch (Exception)
                {
                }
            }
            else
            {
                _queue = new BlockingCollection<Action>();
                Run(() => { foreach (Action action in _queue.GetConsumingEnumerable()) action(); });
            }
            Run(Read);
        }

        public string TypeName { get; set; }

        internal static string PipeName(Uri uri)
        {
            return uri.AbsolutePath.Trim('/').Replace('/', '_');
        }

        internal static void Run(Action action)
        {
            new Thread(() => action()) { IsBackground = true }.Start();
        }

        internal void Close()
        {
            _pipe.Dispose();
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsAssignableFrom(GetProxiedType()) || fromType.IsAssignableFrom(typeof(IClientChannel));
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            string name = method.Name;
            object ret = null;
            if (method.DeclaringType == typeof(object))
            {
                ret = name == "GetHashCode" ? RuntimeHelpers.GetHashCode(this) : name == "Equals" ? (object)(call.Args[0] == GetTransparentProxy()) : ToString();
            }
            else if (method.DeclaringType != typeof(ICommunicationObject))
            {
                return Call(call, method);
            }
            else if (name == "Close")
            {
                Close();
            }
            else
            {
                lock (_events)
                {
                    name = name.Substring(name.IndexOf('_') + 1);
                    _events.TryGetValue(name, out EventHandler old);
                    _events[name] = method.Name.StartsWith("add_") ? old + (EventHandler)call.Args[0] : old - (EventHandler)call.Args[0];
                }
            }
            return new ReturnMessage(ret, null, 0, null, call);
        }

        private IMessage Call(IMethodCallMessage call, MethodInfo method)
        {
            ParameterInfo[] ps = method.GetParameters();
            object[] args = call.Args;
            bool oneWay = method.GetCustomAttribute<OperationContractAttribute>().IsOneWay;
            int id = oneWay ? 0 : Interlocked.Increment(ref _lastId);
            BinaryWriter w = Frame(id, false);
            w.Write(method.Name);
            MessageHeaders headers = OperationContext.Current?.OutgoingMessageHeaders ?? new MessageHeaders();
            w.Write(headers.Count);
            foreach (MessageHeader header in headers)
            {
                w.Write(header._name);
                w.Write(header._ns);
                Write(w, header._data);
            }
            for (int i = 0; i < ps.Length; i++)
            {
                if (!ps[i].IsOut)
                {
                    Write(w, Serialize(ps[i].ParameterType, args[i]));
                }
            }
            Send(w);
            if (oneWay)
            {
                return new ReturnMessage(null, null, 0, null, call);
            }
            BinaryReader r;
            lock (_replies)
            {
                while (!_replies.TryGetValue(id, out r))
                {
                    if (_ended)
                    {
                        throw new CommunicationException("The pipe was closed");
                    }
                    Monitor.Wait(_replies);
                }
                _replies.Remove(id);
            }
            if (!r.ReadBoolean())
            {
                // The service's own exception message reaches the caller here. WCF, by default,
                // sends a generic fault message instead unless exception details are turned on for
                // the service.
                throw new FaultException(r.ReadString());
            }
            object ret = method.ReturnType == typeof(void) ? null : Deserialize(method.ReturnType, Read(r));
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = ps[i].ParameterType.IsByRef ? Deserialize(ps[i].ParameterType, Read(r)) : args[i];
            }
            return new ReturnMessage(ret, args, args.Length, null, call);
        }

        private void Read()
        {
            try
            {
                var input = new BinaryReader(_pipe);
                while (true)
                {
                    var r = new BinaryReader(new MemoryStream(Read(input)));
                    int id = r.ReadInt32();
                    if (!r.ReadBoolean())
                    {
                        Dispatch(r, id);
                        continue;
                    }
                    lock (_replies)
                    {
                        _replies[id] = r;
                        Monitor.PulseAll(_replies);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (_replies)
            {
                _ended = true;
                Monitor.PulseAll(_replies);
            }
            _queue?.CompleteAdding();
            _pipe.Dispose();
            Raise("Closing");
            Raise("Closed");
        }

        private void Dispatch(BinaryReader r, int id)
        {
            MethodInfo method = _incoming.GetMethod(r.ReadString());
            var context = new OperationContext(this);
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                context.IncomingMessageHeaders.Add(new MessageHeader(r.ReadString(), r.ReadString(), Read(r)));
            }
            ParameterInfo[] ps = method.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = ps[i].IsOut ? null : Deserialize(ps[i].ParameterType, Read(r));
            }
            Action serve = () =>
            {
                BinaryWriter w = Frame(id, true);
                OperationContext.Current = context;
                try
                {
                    object ret = method.Invoke(_target, args);
                    w.Write(true);
                    if (method.ReturnType != typeof(void))
                    {
                        Write(w, Serialize(method.ReturnType, ret));
                    }
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType.IsByRef)
                        {
                            Write(w, Serialize(ps[i].ParameterType, args[i]));
                        }
                    }
                }
                catch (Exception e)
                {
                    w = Frame(id, true);
                    w.Write(false);
                    w.Write((e is TargetInvocationException ? e.InnerException : e).Message);
                }
                OperationContext.Current = null;
                try
                {
                    if (id != 0)
                    {
                        Send(w);
                    }
                }
                catch (Exception)
                {
                }
            };
            if (_queue != null)
            {
                _queue.Add(serve);
            }
            else
            {
                Run(serve);
            }
        }

        private void Raise(string name)
        {
            EventHandler handler;
            lock (_events)
            {
                _events.TryGetValue(name, out handler);
            }
            try
            {
                handler?.Invoke(GetTransparentProxy(), EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        private void Send(BinaryWriter w)
        {
            var stream = (MemoryStream)w.BaseStream;
            stream.Position = 0;
            w.Write((int)stream.Length - 4);
            try
            {
                lock (_pipe)
                {
                    if (_ended)
                    {
                        throw new IOException("The pipe was closed");
                    }
                    _pipe.Write(stream.GetBuffer(), 0, (int)stream.Length);
                }
            }
            catch (Exception e)
            {
                Raise("Faulted");
                throw new CommunicationException(e.Message, e);
            }
        }

        // A frame: its length, the call's id (0: one-way), whether it is a reply.
        private static BinaryWriter Frame(int id, bool reply)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(0);
            w.Write(id);
            w.Write(reply);
            return w;
        }

        private static void Write(BinaryWriter w, byte[] data)
        {
            w.Write(data.Length);
            w.Write(data);
        }

        private static byte[] Read(BinaryReader r)
        {
            return r.ReadBytes(r.ReadInt32());
        }

        internal static byte[] Serialize(Type type, object value)
        {
            var stream = new MemoryStream();
            new DataContractSerializer(type.IsByRef ? type.GetElementType() : type).WriteObject(stream, value);
            return stream.ToArray();
        }

        internal static object Deserialize(Type type, byte[] data)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type).ReadObject(new MemoryStream(data));
        }
    }
}
