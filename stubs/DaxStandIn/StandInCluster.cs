// Part of a stand-in for the cache cluster server, used for tests and the example.
// The nodes: one loopback listener each, one thread per connection, all sharing one store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PeterO.Cbor;

namespace DaxStandIn
{
    public sealed class StandInCluster : IDisposable
    {
        private sealed class Node
        {
            public int Index, Port;
            public bool Running;
            public TcpListener Listener;
            public readonly List<TcpClient> Connections = new List<TcpClient>();
        }

        private readonly object _lock = new object();
        private readonly int _basePort;
        private readonly Node[] _nodes;
        private readonly Requests _requests;
        private int _leader;
        private long _leaderSessionId;

        /// <summary>basePort 0 puts each node on an ephemeral port; tablesFile null means tables.txt beside the assembly.</summary>
        public StandInCluster(int basePort, int nodeCount, string tablesFile)
        {
            if (nodeCount < 1) throw new ArgumentOutOfRangeException(nameof(nodeCount));
            _basePort = basePort;
            _nodes = Enumerable.Range(0, nodeCount).Select(i => new Node { Index = i }).ToArray();
            var store = new Store(tablesFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tables.txt"));
            _requests = new Requests(store, Endpoints);
        }

        public int[] Ports
        {
            get
            {
                lock (_lock) return _nodes.Select(node => node.Port).ToArray();
            }
        }

        /// <summary>Connections the nodes hold open, to check that a client closed its own.</summary>
        public int OpenConnections
        {
            get
            {
                lock (_lock) return _nodes.Sum(node => node.Connections.Count);
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                _leader = 0;
                _leaderSessionId = new Random().Next(1, int.MaxValue / 2);
                foreach (var node in _nodes)
                {
                    // Every node listens on loopback without TLS and serves one shared store,
                    // unlike real cluster nodes, which run on separate hosts.
                    node.Listener = new TcpListener(IPAddress.Loopback, _basePort == 0 ? 0 : _basePort + node.Index);
                    node.Listener.Start();
                    node.Port = ((IPEndPoint)node.Listener.LocalEndpoint).Port;
                    node.Running = true;
                    var accepting = new Thread(() => Accept(node)) { IsBackground = true, Name = "standin-accept-" + node.Index };
                    accepting.Start();
                }
            }
        }

        /// <summary>Closes the node's listener and connections; the next running node takes over as leader.</summary>
        public void StopNode(int index)
        {
            List<TcpClient> connections;
            lock (_lock)
            {
                var node = _nodes[index];
                if (!node.Running) return;
                node.Running = false;
                node.Listener.Stop();
                connections = node.Connections.ToList();
                node.Connections.Clear();
                if (_leader == index)
                {
                    var next = Enumerable.Range(1, _nodes.Length).Select(i => (index + i) % _nodes.Length).FirstOrDefault(i => _nodes[i].Running);
                    if (_nodes[next].Running)
                    {
                        _leader = next;
                        _leaderSessionId++;
                    }
                }
            }
            foreach (var client in connections) Close(client);
        }

        public void Dispose()
        {
            for (var i = 0; i < _nodes.Length; i++) StopNode(i);
        }

        /// <summary>One map per running node: id, host, address, port, role, zone, leader session id.</summary>
        private CBORObject Endpoints()
        {
            lock (_lock)
            {
                var endpoints = CBORObject.NewArray();
                foreach (var node in _nodes.Where(node => node.Running))
                {
                    endpoints.Add(CBORObject.NewOrderedMap()
                        .Add(0, (long)node.Index + 1)
                        .Add(1, "127.0.0.1")
                        .Add(2, new byte[] { 127, 0, 0, 1 })
                        .Add(3, node.Port)
                        .Add(4, node.Index == _leader ? 1 : 2)
                        .Add(5, "standin-" + (char)('a' + node.Index % 26))
                        .Add(6, _leaderSessionId));
                }
                return endpoints;
            }
        }

        private void Accept(Node node)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = node.Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                lock (_lock)
                {
                    if (!node.Running)
                    {
                        Close(client);
                        return;
                    }
                    node.Connections.Add(client);
                }
                client.NoDelay = true;
                new Thread(() => Serve(node, client)) { IsBackground = true, Name = "standin-connection-" + node.Index }.Start();
            }
        }

        /// <summary>Reads requests one after another; Auth ([0, ...]) gets no reply, every other request one.</summary>
        private void Serve(Node node, TcpClient client)
        {
            try
            {
                var network = client.GetStream();
                var input = new BufferedStream(network);
                while (true)
                {
                    var request = CBORObject.Read(input, Values.Options);
                    if (request == null) break;
                    // Auth requests are dropped without any check of their credentials, whereas
                    // the real server verifies the signature and refuses unauthenticated requests.
                    if (request.Type == CBORType.Array && request.Count > 0 && request[0].IsNumber && request[0].AsNumber().IsZero()) continue;
                    var output = new MemoryStream();
                    try
                    {
                        CBORObject.Null.WriteTo(output);
                        foreach (var value in _requests.Handle(request)) value.WriteTo(output);
                    }
                    catch (Exception e)
                    {
                        output.SetLength(0);
                        var error = e as StandInError ?? StandInError.Validation(e.Message);
                        error.Header.WriteTo(output);
                    }
                    network.Write(output.GetBuffer(), 0, (int)output.Length);
                    network.Flush();
                }
            }
            catch (Exception)
            {
                // The peer closed the connection, sent something unreadable, or the node stopped.
            }
            finally
            {
                lock (_lock) node.Connections.Remove(client);
                Close(client);
            }
        }

        private static void Close(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // already closed
            }
            client.Close();
        }
    }
}
