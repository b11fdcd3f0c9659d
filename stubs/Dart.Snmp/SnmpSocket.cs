// Stand-in for the Dart.Snmp library: a UDP socket that sends SNMP v1 GetRequests and collects
// the GetResponses that answer them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Dart.Snmp
{
    public class SnmpSocket : IDisposable
    {
        private const int AgentPort = 161;
        private static int _lastRequestId = Random.Shared.Next(1, 1 << 30);
        private readonly Socket _socket;

        /// <summary>
        /// Binds a UDP socket, broadcast allowed, to the local end point.
        /// </summary>
        public SnmpSocket(Manager manager, System.Net.IPEndPoint localEndPoint)
        {
            _socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket.EnableBroadcast = true;
            _socket.Bind(localEndPoint);
        }

        public AddressFamily AddressFamily => _socket.AddressFamily;

        /// <summary>
        /// How long, in milliseconds, to wait for a response.
        /// </summary>
        public int ReceiveTimeout { get; set; } = 3000;

        public ResponseMessage GetResponse(GetMessage request, string address)
        {
            return GetResponse(request, new IPEndPoint(IPAddress.Parse(address), AgentPort));
        }

        /// <summary>
        /// Sends the request and returns its response; throws TimeoutException when none comes
        /// within ReceiveTimeout.
        /// </summary>
        public ResponseMessage GetResponse(GetMessage request, System.Net.IPEndPoint remoteEndPoint)
        {
            var requestId = Send(request, remoteEndPoint);
            return Receive(requestId, DateTime.UtcNow.AddMilliseconds(ReceiveTimeout))
                ?? throw new TimeoutException("No response within the receive timeout.");
        }

        /// <summary>
        /// Sends the request to the limited broadcast of the socket's family.
        /// </summary>
        public IEnumerable<ResponseMessage> GetResponses(GetMessage request)
        {
            var broadcast = AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.Parse("ff02::1") : IPAddress.Broadcast;
            return GetResponses(request, new IPEndPoint(broadcast, AgentPort));
        }

        /// <summary>
        /// Sends the request once and returns every response to it that comes before
        /// ReceiveTimeout passes with none.
        /// </summary>
        public IEnumerable<ResponseMessage> GetResponses(GetMessage request, System.Net.IPEndPoint remoteEndPoint)
        {
            var requestId = Send(request, remoteEndPoint);
            var responses = new List<ResponseMessage>();
            ResponseMessage response;
            while ((response = Receive(requestId, DateTime.UtcNow.AddMilliseconds(ReceiveTimeout))) != null)
            {
                responses.Add(response);
            }
            return responses;
        }

        public void Dispose()
        {
            _socket.Dispose();
        }

        private int Send(GetMessage request, System.Net.IPEndPoint remoteEndPoint)
        {
            var requestId = Interlocked.Increment(ref _lastRequestId);
            _socket.SendTo(Ber.EncodeGetRequest(request, requestId), remoteEndPoint);
            return requestId;
        }

        /// <summary>
        /// Returns the next response to the request, skipping other datagrams; null at the
        /// deadline.
        /// </summary>
        private ResponseMessage Receive(int requestId, DateTime deadline)
        {
            var buffer = new byte[65535];
            while (true)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero || !_socket.Poll(remaining, SelectMode.SelectRead))
                {
                    return null;
                }
                EndPoint origin = new IPEndPoint(AddressFamily);
                var length = _socket.ReceiveFrom(buffer, ref origin);
                var response = Ber.DecodeResponse(buffer, length, requestId);
                if (response != null)
                {
                    response.Origin = (System.Net.IPEndPoint)origin;
                    return response;
                }
            }
        }
    }
}
