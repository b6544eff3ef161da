/*
 * Keeps an in-memory map from domain and topic to subscribed WebSockets and sends text messages to
 * the open sockets of a topic. Subscribe adds a socket under a combined "domain-topic" key, and
 * UnsubscribeFromAll removes one socket from every topic of a domain. Broadcast copies a topic's
 * set and sends to each socket in it. Each set is locked on itself because HashSet isn't
 * thread-safe, and each socket gets a one-slot semaphore so sends to it never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Valranor.Cloud.Web.Utilities
{
    public static class PubSubManager
    {
        /// <summary>
        /// Keys join domain and topic with '-', taking null parts as empty; each key owns its own
        /// set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<WebSocket>> _subscribers = new ConcurrentDictionary<string, HashSet<WebSocket>>();
        /// <summary>
        /// One send lock per socket; the weak table lets an entry go away once its socket is no
        /// longer referenced elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<WebSocket, SemaphoreSlim> _sendLocks = new ConditionalWeakTable<WebSocket, SemaphoreSlim>();
        
        public static void Subscribe(string domainName, WebSocket socket, string[] topics)
        {
            foreach (var item in topics)
            {
                Subscribe(domainName, socket, item);
            }
        }

        public static void Subscribe(string domainName, WebSocket socket, string topic)
        {
            // A new key gets a set holding just this socket; an existing set gets it added under
            // its lock, and a socket already present is ignored.
            _subscribers.AddOrUpdate($"{domainName ?? ""}-{topic ?? ""}",
                new HashSet<WebSocket>(new WebSocket[1] { socket }), (k, v) => { lock (v) { v.Add(socket); } return v; });
        }

        public static void UnsubscribeFromAll(string domainName, WebSocket socket)
        {
            // Keys are matched on the domain prefix ignoring case and copied to a list first, so
            // the dictionary can change during the loop.
            var keys = _subscribers.Keys.Where(x=> x.StartsWith((domainName ?? "") + "-", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var item in keys)
            {
                if (_subscribers.TryGetValue(item, out var list))
                {
                    lock (list)
                    {
                        list.Remove(socket);
                        // An emptied set is removed from the map while its lock is still held.
                        if (list.Count < 1)
                        {
                            _subscribers.TryRemove(item, out _);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many sockets were open when reached; a failed send is swallowed but still
        /// counted.
        /// </summary>
        public static async Task<int> Broadcast(string domainName, string topic, string message)
        {
            int result = 0;
            if (_subscribers.TryGetValue($"{domainName ?? ""}-{topic ?? ""}", out var clientSockets))
            {
                var messageBytes = Encoding.UTF8.GetBytes(message);
                
                WebSocket[] clients = null;
                // The copy is taken under the lock, so sends run without holding it and
                // subscriptions can change meanwhile.
                lock (clientSockets)
                {
                    clients = new WebSocket[clientSockets.Count];
                    clientSockets.CopyTo(clients);
                }
                
                foreach (var clientSocket in clients)
                {
                    if(clientSocket.State != WebSocketState.Open)
                    {
                        continue;
                    }

                    result++;
                    // A WebSocket allows only one outstanding send, so concurrent broadcasts to
                    // the same socket wait here in turn.
                    var sendLock = _sendLocks.GetValue(clientSocket, _ => new SemaphoreSlim(1, 1));
                    await sendLock.WaitAsync();
                    try
                    {
                        await clientSocket.SendAsync(new ArraySegment<byte>(messageBytes), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                }
            }

            return result;
        }
    }
}
