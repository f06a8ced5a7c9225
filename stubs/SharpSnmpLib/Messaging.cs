// Stand-in for Lextm.SharpSnmpLib.Messaging, which no registry here serves: SNMP v1 and v2c
// requests over UDP (Get, GetNext, GetBulk), the walks built on them, and discovery of one agent.
// SNMPv3 is on no path that 001_SNMPAgent reaches (its V3 user is always empty): the v3 members
// exist so that its code compiles, and they throw NotSupportedException.
using Lextm.SharpSnmpLib.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode { Default, WithinSubtree }

    public interface ISnmpMessage
    {
        Pdu Pdu();
    }

    public class Pdu
    {
        public SnmpType TypeCode;
        public int RequestId;
        public Number ErrorStatus;
        public Number ErrorIndex;
        public IList<Variable> Variables;
    }

    public class ResponseMessage : ISnmpMessage
    {
        private readonly Pdu pdu;
        public ResponseMessage(Pdu pdu) => this.pdu = pdu;
        public Pdu Pdu() => pdu;
    }

    public class ReportMessage : ResponseMessage
    {
        public ReportMessage(Pdu pdu) : base(pdu) { }
    }

    public class GetRequestMessage : ISnmpMessage
    {
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
            throw new NotSupportedException("SNMPv3 is not supported by this stand-in");

        public Pdu Pdu() => throw new NotSupportedException();
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => throw new NotSupportedException();
    }

    public class GetNextRequestMessage : ISnmpMessage
    {
        private readonly VersionCode version;
        private readonly OctetString community;
        private readonly Pdu pdu;

        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            this.version = version;
            this.community = community;
            pdu = new Pdu { TypeCode = SnmpType.GetNextRequestPdu, RequestId = requestId, Variables = variables };
        }

        public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
            throw new NotSupportedException("SNMPv3 is not supported by this stand-in");

        public Pdu Pdu() => pdu;

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) =>
            Messenger.Exchange(version, community, SnmpType.GetNextRequestPdu, 0, 0, pdu.Variables, receiver, timeout, pdu.RequestId);
    }

    public class Discovery
    {
        public ReportMessage GetResponse(int timeout, IPEndPoint receiver) => throw new NotSupportedException("SNMPv3 discovery");
    }

    public class AgentFoundEventArgs : EventArgs
    {
        public AgentFoundEventArgs(IPEndPoint agent, Variable variable)
        {
            Agent = agent;
            Variable = variable;
        }
        public IPEndPoint Agent { get; }
        public Variable Variable { get; }
    }

    /// <summary>
    /// Asks the addressed agent for sysDescr.0. Each answer raises AgentFound; a refused or silent
    /// address finds nothing and throws nothing.
    /// </summary>
    public class Discoverer
    {
        private static readonly ObjectIdentifier SysDescr = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");

        public event EventHandler<AgentFoundEventArgs> AgentFound;

        public void Discover(VersionCode version, IPEndPoint receiver, OctetString community, int interval) =>
            DiscoverAsync(version, receiver, community, interval).GetAwaiter().GetResult();

        public async Task DiscoverAsync(VersionCode version, IPEndPoint receiver, OctetString community, int interval)
        {
            if (version == VersionCode.V3)
                throw new NotSupportedException("SNMPv3 discovery");
            try
            {
                var reply = await Messenger.ExchangeAsync(version, community, SnmpType.GetRequestPdu, 0, 0,
                    new List<Variable> { new Variable(SysDescr) }, receiver, interval);
                if (reply.Pdu().ErrorStatus.ToInt32() == 0 && reply.Pdu().Variables.Count > 0)
                    AgentFound?.Invoke(this, new AgentFoundEventArgs(receiver, reply.Pdu().Variables[0]));
            }
            catch (SocketException)
            {
            }
        }
    }

    public static class Messenger
    {
        private static int messageId, requestId;

        public static int NextMessageId => Interlocked.Increment(ref messageId);
        public static int NextRequestId => Interlocked.Increment(ref requestId);
        public static int MaxMessageSize => 65507;
        public static ObjectIdentifier NotInTimeWindow { get; } = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.2.0");

        public static string GetErrorMessage(ObjectIdentifier id) => "SNMPv3 report " + id;

        public static Discovery GetNextDiscovery(SnmpType type) => throw new NotSupportedException("SNMPv3 discovery");

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) =>
            Checked(Exchange(version, community, SnmpType.GetRequestPdu, 0, 0, variables, endpoint, timeout), endpoint).Pdu().Variables;

        /// <summary>GetNext, one variable at a time, until the walk leaves the subtree.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table,
            IList<Variable> list, int timeout, WalkMode mode)
        {
            var current = table;
            while (true)
            {
                var reply = Exchange(version, community, SnmpType.GetNextRequestPdu, 0, 0, new List<Variable> { new Variable(current) }, endpoint, timeout);
                // A v1 agent answers noSuchName past the end of its MIB.
                if (reply.Pdu().ErrorStatus.ToInt32() != 0 || !Take(reply.Pdu().Variables[0], table, list, mode))
                    return list.Count;
                current = reply.Pdu().Variables[0].Id;
            }
        }

        /// <summary>GetBulk with maxRepetitions variables a request, until the walk leaves the subtree.</summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName,
            ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode,
            IPrivacyProvider privacy, ISnmpMessage report)
        {
            var current = table;
            while (true)
            {
                var reply = Checked(Exchange(version, community, SnmpType.GetBulkRequestPdu, 0, maxRepetitions,
                    new List<Variable> { new Variable(current) }, endpoint, timeout), endpoint);
                var variables = reply.Pdu().Variables;
                if (variables.Count == 0)
                    return list.Count;
                foreach (var variable in variables)
                    if (!Take(variable, table, list, mode))
                        return list.Count;
                current = variables.Last().Id;
            }
        }

        private static bool Take(Variable variable, ObjectIdentifier table, IList<Variable> list, WalkMode mode)
        {
            if (variable.Data?.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !variable.Id.IsWithin(table)))
                return false;
            list.Add(variable);
            return true;
        }

        private static ISnmpMessage Checked(ISnmpMessage reply, IPEndPoint endpoint) =>
            reply.Pdu().ErrorStatus.ToInt32() == 0 ? reply : throw ErrorException.Create("error in response", endpoint.Address, reply);

        internal static ISnmpMessage Exchange(VersionCode version, OctetString community, SnmpType type, int errorStatus, int errorIndex,
            IList<Variable> variables, IPEndPoint receiver, int timeout, int? requestId = null) =>
            ExchangeAsync(version, community, type, errorStatus, errorIndex, variables, receiver, timeout, requestId).GetAwaiter().GetResult();

        /// <summary>
        /// Sends one request and waits for the reply with its request id. A refused port
        /// (ICMP unreachable on the connected socket) or no reply in time is a SocketException.
        /// For GetBulk, errorStatus and errorIndex carry non-repeaters and max-repetitions.
        /// </summary>
        internal static async Task<ISnmpMessage> ExchangeAsync(VersionCode version, OctetString community, SnmpType type,
            int errorStatus, int errorIndex, IList<Variable> variables, IPEndPoint receiver, int timeout, int? requestId = null)
        {
            if (version == VersionCode.V3)
                throw new NotSupportedException("SNMPv3 is not supported by this stand-in");
            var id = requestId ?? NextRequestId;
            var varbinds = variables.Select(v => Ber.Sequence(0x30, Ber.Encode(v.Id), Ber.Encode(v.Data ?? new RawData(SnmpType.Null, new byte[0])))).ToArray();
            var pdu = Ber.Sequence((int)type, Ber.Encode(new Number(SnmpType.Integer32, id)),
                Ber.Encode(new Number(SnmpType.Integer32, errorStatus)), Ber.Encode(new Number(SnmpType.Integer32, errorIndex)),
                Ber.Sequence(0x30, varbinds));
            var message = Ber.Sequence(0x30, Ber.Encode(new Number(SnmpType.Integer32, (int)version)), Ber.Encode(community), pdu);

            using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            using var wait = new CancellationTokenSource(timeout);
            await socket.ConnectAsync(receiver);
            await socket.SendAsync(message, SocketFlags.None);
            var buffer = new byte[65536];
            while (true)
            {
                int length;
                try
                {
                    length = await socket.ReceiveAsync(buffer, SocketFlags.None, wait.Token);
                }
                catch (OperationCanceledException)
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
                var reply = Decode(buffer.AsSpan(0, length).ToArray());
                if (reply.Pdu().RequestId == id)
                    return reply;
            }
        }

        private static ISnmpMessage Decode(byte[] message)
        {
            var position = 0;
            var outer = Ber.Read(message, ref position).Content;
            position = 0;
            Ber.Read(outer, ref position);
            Ber.Read(outer, ref position);
            var (tag, content) = Ber.Read(outer, ref position);
            position = 0;
            var pdu = new Pdu
            {
                TypeCode = (SnmpType)tag,
                RequestId = (int)ReadNumber(content, ref position).Value,
                ErrorStatus = ReadNumber(content, ref position),
                ErrorIndex = ReadNumber(content, ref position),
                Variables = new List<Variable>()
            };
            var list = Ber.Read(content, ref position).Content;
            position = 0;
            while (position < list.Length)
            {
                var binding = Ber.Read(list, ref position).Content;
                var inner = 0;
                var oid = Ber.Read(binding, ref inner);
                var value = Ber.Read(binding, ref inner);
                pdu.Variables.Add(new Variable(ObjectIdentifier.Decode(oid.Content), Ber.Decode(value.Tag, value.Content)));
            }
            return pdu.TypeCode == SnmpType.ReportPdu ? new ReportMessage(pdu) : new ResponseMessage(pdu);
        }

        private static Number ReadNumber(byte[] content, ref int position)
        {
            var (tag, value) = Ber.Read(content, ref position);
            return (Number)Ber.Decode(tag, value);
        }
    }
}
