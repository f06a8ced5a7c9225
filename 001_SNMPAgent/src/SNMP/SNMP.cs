/*
 * Probes a single host on UDP port 161 to learn which SNMP versions it answers, then reads single
 * values, subtrees and tables from it. TestSNMP has to run first. It clears and re-sets the
 * per-version flags through the discovery callbacks, and every later Get and walk reads those
 * flags to pick version 2 when it was found and version 1 otherwise. DeviceWalk and DeviceGet do
 * the network work. They turn library and socket exceptions into a null result. Some failures also
 * set Connected to false, while IsPrinter is the only place that can set it to true.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using System.Net.Sockets;             //Socket class is needed
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AppServerBase.Utils;
using SNMPAgent.Configuration;

namespace SNMPAgent.SNMP
{
    public class SNMP
    {

        /// <summary>
        /// Kept only so log and error messages can name the host; all traffic goes to the receiver
        /// endpoint.
        /// </summary>
        string ip;
        /// <summary>
        /// Applied to every Get, GetNext and walk request, in milliseconds.
        /// </summary>
        const int Timeout = 10000;     //In mill seconds = 10 seconds
        /// <summary>
        /// Longer wait given to each discovery call, because discovery listens for replies instead
        /// of waiting on one response.
        /// </summary>
        const int ScanTimeout = 30000;     //In mill seconds = 30 seconds
        /// <summary>
        /// Built once by the constructor and shared by every request; it always targets port 161.
        /// </summary>
        IPEndPoint receiver;

        /// <summary>
        /// Set by the v1 and v2 discovery callbacks from the first variable the agent reports; when
        /// both versions answer, the v2 callback runs later and its values replace the v1 ones.
        /// </summary>
        public string BaseID, BaseData;

        private bool V1Supported;
        private bool V2Supported;
        private bool V3Supported;


        /// <summary>
        /// Derived from the support flags with the highest found version winning, for example V1
        /// and V2 both found gives V2. It falls back to V1 even when no version was found, so it is
        /// only meaningful after TestSNMP returned true.
        /// </summary>
        public VersionCode Version

        {
            get
            {
                if (V3Supported)
                    return VersionCode.V3;
                else if (V2Supported)
                    return VersionCode.V2;
                else
                    return VersionCode.V1;
            }
            private set { }
        }

        /// <summary>
        /// Maps the numbers SNMP uses on the wire (0 for v1, 1 for v2c, 3 for v3) to the flags. Any
        /// other value is ignored, and a flag is only ever set here, never cleared.
        /// </summary>
        internal void SetVersion(int version)
        {
            switch (version)
            {
                case 0:
                    V1Supported = true;
                    break;
                case 1:
                    V2Supported = true;
                    break;
                case 3:
                    V3Supported = true;
                    break;
                default:
                    break;
            }
        }
        
        /// <summary>
        /// Becomes true only through IsPrinter; failed requests in DeviceWalk and DeviceGet can set
        /// it back to false.
        /// </summary>
        public bool Connected { get; private set;  }
        
        /// <summary>
        /// Sent as the community on every v1/v2 request and discovery. It is also used as the
        /// password when GetAuthenticationProviderByName builds an MD5 or SHA provider.
        /// </summary>
        public string CommunityString
        {
            get;
            set;
        } = "public";

        /// <summary>
        /// The v3 Get and GetNext paths stop with null while this is empty.
        /// </summary>
        private string V3User = "";


        /// <summary>
        /// IPAddress.Parse throws on a string that is not a literal address, so host names are not
        /// accepted here.
        /// </summary>
        public SNMP(string ip)
        {
            this.ip = ip;
            receiver = new IPEndPoint(IPAddress.Parse(ip), 161);
        }
        public SNMP(string ip, string CommunityString) : this(ip)
        {
            this.CommunityString = CommunityString;
        }

        /// <summary>
        /// The flags are reset first so a rerun reflects only the current replies. V1 and then V2
        /// discovery are awaited one after the other, each with ScanTimeout, and v3 is not probed
        /// here. The result is true if either callback fired.
        /// </summary>
        public async Task<bool> TestSNMP()
        {

            V1Supported = false;
            V2Supported = false;
            V3Supported = false;

            await DiscoverV1Async();
            await DiscoverV2Async();
            return IsSNMP();
        }

        private async Task DiscoverV1Async()
        {
            // A fresh Discoverer per call; the handler is detached after the await so it cannot
            // fire for a later discovery on another instance.
            var discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererV1AgentFound;

            Version = VersionCode.V1;

            await discoverer.DiscoverAsync(VersionCode.V1, receiver, new OctetString(CommunityString), ScanTimeout);

            discoverer.AgentFound -= DiscovererV1AgentFound;


        }

        /// <summary>
        /// Blocking counterpart of DiscoverV1Async with the same flag and BaseID/BaseData effects.
        /// </summary>
        private void DiscoverV1()
        {
            var discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererV1AgentFound;

            Version = VersionCode.V1;

            discoverer.Discover(VersionCode.V1, receiver, new OctetString(CommunityString), ScanTimeout);

            discoverer.AgentFound -= DiscovererV1AgentFound;


        }


        /// <summary>
        /// Null-conditional access leaves BaseID and BaseData null when the event carries no
        /// variable, while the v1 flag is still set.
        /// </summary>
        private void DiscovererV1AgentFound(object sender, AgentFoundEventArgs e)
        {
            V1Supported = true;

            BaseID = e?.Variable?.Id?.ToString();
            BaseData = e?.Variable?.Data?.ToString();

            ServerLog.LogDebug($"ip {ip} data: {BaseData}");
        }




        /// <summary>
        /// Same flow as the v1 discovery but with the version 2 request, so a reply marks
        /// V2Supported.
        /// </summary>
        public async Task DiscoverV2Async()
        {
            var discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererV2AgentFound;

            Version = VersionCode.V2;

            await discoverer.DiscoverAsync(VersionCode.V2, receiver, new OctetString(CommunityString), ScanTimeout);

            discoverer.AgentFound -= DiscovererV2AgentFound;


        }

        /// <summary>
        /// Blocking counterpart of DiscoverV2Async.
        /// </summary>
        public void DiscoverV2()
        {
            var discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererV2AgentFound;

            Version = VersionCode.V2;

            discoverer.Discover(VersionCode.V2, receiver, new OctetString(CommunityString), ScanTimeout);

            discoverer.AgentFound -= DiscovererV2AgentFound;


        }
        private void DiscovererV2AgentFound(object sender, AgentFoundEventArgs e)
        {
            V2Supported = true;

            BaseID = e?.Variable?.Id?.ToString();
            BaseData = e?.Variable?.Data?.ToString();

            ServerLog.LogDebug($"ip {ip} data: {BaseData}");

        }


        /// <summary>
        /// Sends a v3 discovery with no community, for agents that only report their engine. A
        /// reply sets only V3Supported and leaves BaseID/BaseData untouched.
        /// </summary>
        public async Task DiscoverV3Async()
        {
            var discoverer = new Discoverer();
            discoverer.AgentFound += DiscovererV3AgentFound;
            Version = VersionCode.V3;

            await discoverer.DiscoverAsync(VersionCode.V3, new IPEndPoint(IPAddress.Parse(ip), 161), (OctetString)null, ScanTimeout);

            discoverer.AgentFound -= DiscovererV3AgentFound;


        }


        private void DiscovererV3AgentFound(object sender, AgentFoundEventArgs e)
        {
            V3Supported = true;
        }

        /// <summary>
        /// Reads one OID with a single Get. It returns null when the request failed, returned
        /// nothing, or the agent answered NoSuchObject/NoSuchInstance. Otherwise it returns the
        /// value of the first variable.
        /// </summary>
        public ISnmpData GetDeviceParam(string oid)
        {
            var info = DeviceGet(V2Supported ? VersionCode.V2 : VersionCode.V1, oid);

            if (info == null || info.Count == 0 || !TestParam(info[0]))
                return null;

            return info[0].Data;
        }


        /// <summary>
        /// Get all values from device by params request
        /// </summary>
        public List<string> GetDeviceParams(ConfigParam configParam)
        {
            var strblock = new List<string>();
            
            var info = DeviceWalk(V2Supported ? VersionCode.V2 : VersionCode.V1, configParam.OID);

            if (info == null)
                return null;


            foreach (var param in info)
            { 
               
                strblock.Add(param.Data.ToString());
            }
            
            
            return strblock;
        }

        /// <summary>
        /// Get Table string param from device
        /// </summary>
        public List<Variable> GetDeviceTable(ConfigParam configParam)
        {
            if (configParam == null)
                return null;

            if (!configParam.IsTable)
                return null;

            //запрашиваем параметры
            var OID = configParam.OID;
           
            
             List<Variable> info = DeviceWalk(V2Supported ? VersionCode.V2 : VersionCode.V1, OID);
            
            return info;
        }

        /// <summary>
        /// Check if supoorted SNMP protocol
        /// </summary>
        bool IsSNMP()
        {
            return V1Supported || V2Supported || V3Supported;
        }

        /// <summary>
        /// Check if is printer 
        /// </summary>
        public bool IsPrinter()
        {
            if (V1Supported || V2Supported)
            {

                var info = DeviceWalk(V2Supported ? VersionCode.V2 : VersionCode.V1, "1.3.6.1.2.1.43.11.1");
                var printer = info != null && info.Count > 0 && TestParam(info[0]);

                Connected = printer;
                return printer;
            }
            else
                return false;
        }

        /// <summary>
        /// NoSuchObject and NoSuchInstance are values an agent sends back in place of data, so a
        /// non-null Data alone does not mean the OID exists.
        /// </summary>
        bool TestParam(Variable param)
        {
            return param != null && param.Data != null && param.Data.TypeCode != SnmpType.NoSuchObject && param.Data.TypeCode != SnmpType.NoSuchInstance;
        }


        /// <summary>
        /// Two lowercase hex digits per byte, for example { 0x0A, 0xFF } gives "0aff"; an empty
        /// array gives an empty string.
        /// </summary>
        string ByteToHexString(byte[] bytes)
        {
            StringBuilder str = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                str.AppendFormat("{0:x2}", b);

            return str.ToString();
        }

        //parse device info. Extract "data" param from string
        string GetParam(string data)
        {
            List<string> matches = ListMatches(@"Data:\s(.*?)$", data);
            if (matches.Count == 0)
                return "";
            return matches[0].Substring(6);

        }

        //поиск по регулярному выражению и возврат списка совпадений
        List<string> ListMatches(string expr, string text)
        {
            var matches = Regex.Matches(text, expr, RegexOptions.Multiline);
            List<string> strings = new List<string>();
            foreach (Match match in matches)
            {
                strings.Add(match.Value);
            }
            return strings;
        }




        /// <summary>
        /// Collects every variable under OID. V1 uses GetNext-based Walk and V2 uses BulkWalk with
        /// 10 repetitions per request and an empty context name. Any other version matches neither
        /// branch and gives an empty list.
        /// </summary>
        List<Variable> DeviceWalk(VersionCode Version, string OID)
        {
            try
            {
                // Built inside the try so a malformed OID string falls to the generic catch and
                // yields null.
                var oid = new ObjectIdentifier(OID);
                var result = new List<Variable>();
                if (Version == VersionCode.V1)
                {
                    // WithinSubtree stops the walk at the first OID outside the starting subtree
                    // instead of running to the end of the agent's MIB.
                    Messenger.Walk(Version, receiver, new OctetString(CommunityString), oid, result, Timeout, WalkMode.WithinSubtree);
                }

                if (Version == VersionCode.V2)
                {
                    Messenger.BulkWalk(Version, receiver, new OctetString(CommunityString), new OctetString(string.Empty), oid, result, Timeout, 10, WalkMode.WithinSubtree, null, null);

                }
                return result;

            }
            catch (SnmpException e)
            {
                Console.WriteLine(e);
                return null;
            }
            catch (SocketException e)
            {
                var message = "IP: " + ip + " Method: Walk; OID: " + OID + "; Msg: " + e.Message;
                ServerLog.LogError("SNMP_TIMEOUT\n\n" + message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);

                return null;
            }
            catch (Exception e)
            {
                var message = "IP: " + ip + " Method: Walk; OID: " + OID + "; Msg: " + e.Message;
                ServerLog.LogError(message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);
                Connected = false;
                return null;
            }



        }


        /// <summary>
        /// Sends one Get for all ids and returns the variables in the agent's order. V1/V2 use the
        /// community string. The v3 path runs a discovery, sends the request, and retries once if
        /// the agent reports it is outside its time window. Any failure returns null.
        /// </summary>
        List<Variable> DeviceGet(VersionCode Version, params string[] ids)
        {
            string authenticator = string.Empty;
            string authenticationPassphrase = string.Empty;
            // With Reportable as the level, the authentication test below picks
            // DefaultAuthenticationProvider, so authenticator stays unused.
            var level = Levels.Reportable;

           
            var additional_variables = new List<Variable>();
            var result_variables = new List<Variable>();
           

            // OID strings are parsed before the try, so a malformed id throws out of this method
            // instead of returning null.
            foreach (string id in ids)
            {
                var variable = new Variable(new ObjectIdentifier(id));
                additional_variables.Add(variable);
            }
            

            try
            {



                if (Version != VersionCode.V3)
                {

                    foreach (var m in Messenger.Get(Version, receiver, new OctetString(CommunityString), additional_variables, Timeout))
                        result_variables.Add(m);

                    return result_variables;
                }

                if (string.IsNullOrEmpty(V3User))
                {


                    Console.WriteLine("User name need to be specified for v3.");
                    return null;
                }



                var privacy = new DefaultPrivacyProvider((level & Levels.Authentication) == Levels.Authentication ? GetAuthenticationProviderByName(authenticator) : DefaultAuthenticationProvider.Instance);
                // The discovery report carries the agent's engine data that the v3 request below
                // needs to be accepted.
                var discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
                var report = discovery.GetResponse(Timeout, receiver);
                var request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(V3User),
                    new OctetString(String.IsNullOrWhiteSpace(authenticationPassphrase) ? string.Empty : authenticationPassphrase),
                    additional_variables, privacy, Messenger.MaxMessageSize, report).GetResponse(Timeout, receiver);


                // A report instead of a response means the agent rejected the request. Only the
                // not-in-time-window code is retried, using that report's fresh timing data, and
                // every other code returns null after printing its message.
                if (request is ReportMessage)
                {
                    if (request.Pdu().Variables.Count == 0)
                    {
                        Console.WriteLine("wrong report message received");
                        return null;
                    }


                    var code = request.Pdu().Variables[0].Id;
                    if (code != Messenger.NotInTimeWindow)
                    {
                        Console.WriteLine(Messenger.GetErrorMessage(code));
                        return null;

                    }

                    request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(V3User),
                        new OctetString(String.IsNullOrWhiteSpace(authenticationPassphrase) ? string.Empty : authenticationPassphrase),
                        additional_variables, privacy, Messenger.MaxMessageSize, request).GetResponse(Timeout, receiver);
                }
                else if (request.Pdu().ErrorStatus.ToInt32() != 0)
                {
                    // Thrown inside the try, so the generic catch below logs it, clears Connected
                    // and returns null.
                    throw ErrorException.Create("error in response", receiver.Address, request);
                }
                foreach (var m in request.Pdu().Variables)
                    result_variables.Add(m);

                return result_variables;

                
            }
            catch (SnmpException e)
            {
                Console.WriteLine(e);
                return null;
            }
            catch (SocketException e)
            {
                var message = "IP: " + ip + " Method: Get; OID: " + string.Join(",", ids) + "; Msg: " + e.Message;
                ServerLog.LogError("SNMP_TIMEOUT\n\n" + message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);

                Connected = false;
                return null;
            }
            catch (Exception e)
            {
                var message = "IP: " + ip + " Method: Get; OID: " + string.Join(",", ids) + "; Msg: " + e.Message;

                ServerLog.LogError(message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);

                Connected = false;
                return null;
            }


        }




        /// <summary>
        /// Returns the variables that follow each given OID, using a single GetNext round. On V1/V2
        /// it throws, and so ends in null, when the agent reports an error status. On V3 it follows
        /// the same discovery and time-window retry as DeviceGet.
        /// </summary>
        List<Variable> DeviceGetNext(VersionCode Version, params string[] ids)
        {
            var result_variables = new List<Variable>();
            var additional_variables = new List<Variable>();
            
            string authenticator = string.Empty;
            string privacyPassphrase = string.Empty;
            var level = Levels.Reportable;
            
            

            try
            {
                // OID parsing is inside the try here, so a bad id yields null.
                foreach (string id in ids)
                {
                    var variable = new Variable(new ObjectIdentifier(id));
                    additional_variables.Add(variable);
                }




                if (Version != VersionCode.V3)
                {


                    // The request id is fixed at 0, so responses are matched only by the library's
                    // own request/response exchange.
                    var response = new GetNextRequestMessage(0, Version, new OctetString(CommunityString), additional_variables).GetResponse(Timeout, receiver);
                    if (response.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        throw ErrorException.Create("error in response", receiver.Address, response);
                    }

                    foreach (var v in response.Pdu().Variables)
                        result_variables.Add(v);

                    return result_variables;

                }


                if (string.IsNullOrEmpty(V3User))
                {
                    Console.WriteLine("User name need to be specified for v3.");
                    return null;
                }



                var privacy = new DefaultPrivacyProvider((level & Levels.Authentication) == Levels.Authentication ? GetAuthenticationProviderByName(authenticator) : DefaultAuthenticationProvider.Instance);
                // Discovery must use the same PDU type as the request that follows so the report
                // fits the GetNext message.
                var report = Messenger.GetNextDiscovery(SnmpType.GetNextRequestPdu).GetResponse(Timeout, receiver);
                var response2 = new GetNextRequestMessage(VersionCode.V3,
                    Messenger.NextMessageId, 
                    Messenger.NextRequestId,
                    new OctetString(V3User),
                  new OctetString(String.IsNullOrWhiteSpace(privacyPassphrase) ? string.Empty : privacyPassphrase), 
                  additional_variables, 
                  privacy, 
                  Messenger.MaxMessageSize, 
                  report).GetResponse(Timeout, receiver);

                if (response2 is ReportMessage)
                {
                    if (response2.Pdu().Variables.Count == 0)
                    {
                        Console.WriteLine("wrong report message received");
                        return null;
                    }
                    var code = response2.Pdu().Variables[0].Id;
                    if (code != Messenger.NotInTimeWindow)
                    {
                        Console.WriteLine(Messenger.GetErrorMessage(code));
                        return null;
                    }
                    else
                        response2 = new GetNextRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                         new OctetString(V3User), 
                         new OctetString(String.IsNullOrWhiteSpace(privacyPassphrase) ? string.Empty : privacyPassphrase), 
                         additional_variables, privacy, Messenger.MaxMessageSize, response2).GetResponse(Timeout, receiver);
                }
                else if (response2.Pdu().ErrorStatus.ToInt32() != 0)
                {
                    throw ErrorException.Create("error in response", receiver.Address, response2);
                }

                foreach (var v in response2.Pdu().Variables)
                    result_variables.Add(v);

            }
            catch (SnmpException e)
            {
                Console.WriteLine(e);
                return null;
            }
            catch (SocketException e)
            {
                var message = "IP: " + ip + " Method: GetNext; OID: " + string.Join(",", ids) + "; Msg: " + e.Message;
                ServerLog.LogError("SNMP_TIMEOUT\n\nSNMP_TIMEOUT\n\n" + message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);

                return null;
            }
            catch (Exception e)
            {
                var message = "IP: " + ip + " Method: GetNext; OID: " + string.Join(",", ids) + "; Msg: " + e.Message;
                ServerLog.LogError("SNMP_TIMEOUT\n\n" + message + "\n\n" + e.StackTrace, "snmp");
                Console.WriteLine(message);

                return null;
            }


            // Reached only when the v3 path falls through without returning; the V1/V2 path
            // returns inside the try.
            return result_variables;

        }

        /// <summary>
        /// The name match ignores case, so "md5" and "Sha" both work. The community string is used
        /// as the authentication password, and any other name throws ArgumentException, which the
        /// callers' generic catch turns into null.
        /// </summary>
        IAuthenticationProvider GetAuthenticationProviderByName(string authentication)
        {
            if (authentication.ToUpperInvariant() == "MD5")
            {
                return new MD5AuthenticationProvider(new OctetString(CommunityString));
            }

            if (authentication.ToUpperInvariant() == "SHA")
            {
                return new SHA1AuthenticationProvider(new OctetString(CommunityString));
            }

            throw new ArgumentException("unknown name", "authentication");
        }



    }

}
