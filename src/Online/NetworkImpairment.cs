using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Torrinex
{
    /// <summary>
    /// A test impairment of the gameplay stream: unreliable messages are held back by a delay and
    /// dropped at a loss rate before they reach the transport. Off (Create returns null) unless a
    /// check sets a delay or a loss.
    /// </summary>
    public sealed class NetworkImpairment
    {
        public static float DelaySeconds { get; set; }
        public static float LossRate { get; set; }

        readonly float delay, loss;
        readonly List<Held> held = new List<Held>();

        struct Held
        {
            public string name;
            public ulong recipient;
            public byte[] bytes;
            public NetworkDelivery delivery;
            public float due;
        }

        NetworkImpairment(float delay, float loss)
        {
            this.delay = delay;
            this.loss = loss;
        }

        public static NetworkImpairment Create() =>
            DelaySeconds > 0f || LossRate > 0f ? new NetworkImpairment(Mathf.Max(0f, DelaySeconds), Mathf.Clamp01(LossRate)) : null;

        public void Enqueue(string name, ulong recipient, FastBufferWriter writer, NetworkDelivery delivery)
        {
            if (loss > 0f && Random.value < loss) return;
            held.Add(new Held { name = name, recipient = recipient, bytes = writer.ToArray(), delivery = delivery, due = Time.unscaledTime + delay });
        }

        /// <summary>Sends every held message whose delay has passed, in the order they were sent.</summary>
        public void Flush(NetworkManager manager)
        {
            if (manager == null || !manager.IsListening) { held.Clear(); return; }
            int sent = 0;
            while (sent < held.Count && held[sent].due <= Time.unscaledTime)
            {
                Held message = held[sent++];
                using (var writer = new FastBufferWriter(message.bytes.Length + 16, Allocator.Temp))
                {
                    foreach (byte value in message.bytes) writer.WriteValueSafe(value);
                    manager.CustomMessagingManager.SendNamedMessage(message.name, message.recipient, writer, message.delivery);
                }
            }
            held.RemoveRange(0, sent);
        }
    }
}
