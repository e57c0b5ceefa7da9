// Stands in for WCF's named-pipe duplex transport and caller identity, which Mono lacks: Mono has no named-pipe
// duplex session channel, and its ServiceSecurityContext.Current is always null, so no call could pass the
// service's security check. This file: the client side, the channel interfaces and the message headers.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public interface ICommunicationObject
    {
        event EventHandler Closing;
        event EventHandler Closed;
        event EventHandler Faulted;
        void Close();
    }

    public interface IContextChannel : IChannel
    {
    }

    public interface IClientChannel : IContextChannel
    {
    }

    public sealed class InstanceContext
    {
        internal readonly object _implementation;

        public InstanceContext(object implementation)
        {
            _implementation = implementation;
        }
    }

    public sealed class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; }
    }

    public class DuplexChannelFactory<TChannel>
    {
        private readonly InstanceContext _context;
        private readonly EndpointAddress _address;

        /// <summary>
        /// The binding argument is ignored in this stub, whereas WCF configures the channel from
        /// it.
        /// </summary>
        public DuplexChannelFactory(InstanceContext callbackInstance, NetNamedPipeBinding binding, EndpointAddress remoteAddress)
        {
            _context = callbackInstance;
            _address = remoteAddress;
        }

        public TChannel CreateChannel()
        {
            var pipe = new NamedPipeClientStream(".", PipeChannel.PipeName(_address.Uri), PipeDirection.InOut);
            try
            {
                pipe.Connect(1000);
            }
            catch (Exception e)
            {
                pipe.Dispose();
                // When no endpoint is listening, this stub throws a plain CommunicationException,
                // whereas WCF throws the derived EndpointNotFoundException.
                throw new CommunicationException("There was no endpoint listening at " + _address.Uri, e);
            }
            Type callback = typeof(TChannel).GetCustomAttribute<ServiceContractAttribute>().CallbackContract;
            return (TChannel)new PipeChannel(typeof(TChannel), pipe, callback, _context._implementation).GetTransparentProxy();
        }
    }

    public sealed class OperationContextScope : IDisposable
    {
        private readonly OperationContext _previous = OperationContext.Current;

        public OperationContextScope(IContextChannel channel)
        {
            OperationContext.Current = new OperationContext(null);
        }

        public void Dispose()
        {
            OperationContext.Current = _previous;
        }
    }
}

namespace System.ServiceModel.Channels
{
    public interface IChannel : ICommunicationObject
    {
    }

    public sealed class MessageHeader
    {
        internal readonly string _name;
        internal readonly string _ns;
        internal readonly byte[] _data;

        internal MessageHeader(string name, string ns, byte[] data)
        {
            _name = name;
            _ns = ns;
            _data = data;
        }

        public static MessageHeader CreateHeader(string name, string ns, object value)
        {
            return new MessageHeader(name, ns, PipeChannel.Serialize(value.GetType(), value));
        }
    }

    public sealed class MessageHeaders : List<MessageHeader>
    {
        public T GetHeader<T>(string name, string ns)
        {
            MessageHeader header = Find(h => h._name == name && h._ns == ns);
            if (header == null)
            {
                // A missing header throws a plain CommunicationException here, whereas WCF throws
                // the derived MessageHeaderException.
                throw new CommunicationException("There is not a header with name " + name + " and namespace " + ns);
            }
            return (T)PipeChannel.Deserialize(typeof(T), header._data);
        }
    }
}
