/*
 * Tracks requests to take over chests that other clients own, and acts on those chests once this
 * client becomes their owner. Ask and Request both go through Send, which fires the
 * RPC_RequestStack call and stamps the chest in AskedAt. TakeAnswer only accepts answers for
 * chests stamped there. Request builds a Batch that records each chest with the owner it had when
 * asked, adds the batch to Pending and starts Wait as a coroutine on the plugin. Wait polls every
 * frame until each chest has come over, changed hands or vanished, or the timeout has passed, and
 * then calls Done once. AskedAt and Pending are static and shared by every batch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

/// <summary>
/// Borrowing a chest someone else owns: ask whoever owns it to hand it over, then act on it once it is ours.
///
/// A chest is asked about at most once every <see cref="AskAgain"/> seconds. A question is remembered for
/// <see cref="AnswerKeep"/> seconds, and only answers to remembered questions count. A "no" drops the chest from every
/// batch waiting on it; one that goes to someone else, or does not come over in time, counts as unanswered.
/// </summary>
public static class ChestHandover
{
    /// <summary>How long a question is remembered, so that its answer is still taken.</summary>
    private const float AnswerKeep = 30f;
    /// <summary>At most how often the same chest is asked about again.</summary>
    private const float AskAgain = 3f;
    /// <summary>How long a batch waits, from when it was sent, for the chests to come over.</summary>
    private const float OwnTimeout = 3f;

    /// <summary>
    /// The last time each chest was asked about, in Time.time seconds. Ask reads it for the
    /// AskAgain throttle and TakeAnswer reads it to decide which answers count. Entries older than
    /// AnswerKeep, and entries for destroyed chests, are pruned only when Send runs.
    /// </summary>
    private static readonly Dictionary<Container, float> AskedAt = new();
    /// <summary>
    /// Batches whose Wait coroutine is still running. TakeAnswer walks these to drop refused
    /// chests, and Wait removes its own batch before calling Done.
    /// </summary>
    private static readonly List<Batch> Pending = new();

    /// <summary>
    /// One request: every chest that was not ours and did not answer no, kept apart so each result is reported once, at the right level.
    /// </summary>
    public sealed class Batch
    {
        /// <summary>How many chests were asked an open question.</summary>
        public int Asked;
        /// <summary>How many chests' owners said no.</summary>
        public int Refused;
        /// <summary>How many never answered; set once the wait has run out.</summary>
        public int Unanswered;

        /// <summary>
        /// Called for each chest that comes over, after the chest is loaded. If it throws, the
        /// exception is logged and the rest of the batch carries on.
        /// </summary>
        internal System.Action<Container> Use;
        /// <summary>
        /// Called once with the finished batch, wrapped in Safely.Run.
        /// </summary>
        internal System.Action<Batch> Done;
        /// <summary>
        /// Each chest still waited on, with the ZDO owner id it had when asked. If a different
        /// owner id shows up later, the chest went to another client.
        /// </summary>
        internal readonly Dictionary<Container, long> Waiting = new();
    }

    /// <summary>Whether this client may change what is in this chest's inventory, which is to say whether it owns it.</summary>
    public static bool InCharge(Container container) =>
        container != null && container.m_nview != null && container.m_nview.IsValid() && container.m_nview.IsOwner();

    /// <summary>
    /// Asks whoever owns this chest to give it up, so that opening it later finds ours. Never opens it; a chest that is
    /// open right now, or sits on a ship that cannot be removed, is left alone. To act on the contents once it comes
    /// over, hand that to <see cref="Request"/> instead.
    /// </summary>
    public static void Ask(Container container, long playerID)
    {
        // A chest is only worth asking about if its network view is live and another client owns
        // it. If we already own it, there is nothing to request.
        if (container == null || container.m_nview == null || !container.m_nview.IsValid() || InCharge(container))
        {
            return;
        }

        // Throttle example: a chest asked about 1 s ago gives 1 < 3, so the call returns; one
        // asked 4 s ago passes.
        if (AskedAt.TryGetValue(container, out float when) && Time.time - when < AskAgain)
        {
            return;
        }

        // Someone has it open right now.
        if (container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
        {
            return;
        }

        // A chest may sit on a ship. The Ship component is looked up on the same object as the
        // network view.
        Ship ship = container.m_nview.GetComponent<Ship>();
        if (ship != null && !ship.CanBeRemoved())
        {
            return;
        }

        Send(container, playerID);
    }

    /// <summary>
    /// Asks the owners of every chest given that is not ours yet; each one that comes over within the wait is loaded and
    /// handed to <paramref name="use"/>. <paramref name="done"/> gets the batch once nothing is left to wait on, the wait
    /// has run out or the local player is gone, with what was asked, refused and left unanswered counted.
    /// </summary>
    public static void Request(IEnumerable<Container> containers, long playerID, System.Action<Container> use, System.Action<Batch> done)
    {
        Batch batch = new Batch { Use = use, Done = done };

        foreach (Container container in containers)
        {
            // Chests that are already ours are neither counted nor waited on.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid() || InCharge(container))
            {
                continue;
            }

            // Asked counts every chest sent, whether or not an answer arrives. Unlike Ask, Request
            // skips the AskAgain throttle and the in-use and ship checks.
            batch.Asked++;
            // Recording the current owner lets Wait tell a handover to us apart from a handover to
            // a third client.
            batch.Waiting[container] = container.m_nview.GetZDO().GetOwner();
            Send(container, playerID);
        }

        // With nothing to wait for, done runs synchronously with Asked at 0, and no coroutine
        // starts.
        if (batch.Waiting.Count == 0)
        {
            done(batch);
            return;
        }

        Pending.Add(batch);
        // The batch is in Pending before Wait starts, so a refusal arriving later reaches it.
        Plugin.Instance.StartCoroutine(Wait(batch));
    }

    /// <summary>Sends the question for a chest we are not the owner of, and remembers when.</summary>
    private static void Send(Container container, long playerID)
    {
        // Expired entries are collected first and removed after the loop, because a Dictionary
        // cannot be modified while it is enumerated. A destroyed Unity object compares equal to
        // null, so chests gone from the world are pruned here too.
        List<Container> goneOld = new();
        foreach (KeyValuePair<Container, float> entry in AskedAt)
        {
            if (entry.Key == null || Time.time - entry.Value > AnswerKeep)
            {
                goneOld.Add(entry.Key);
            }
        }
        foreach (Container old in goneOld)
        {
            AskedAt.Remove(old);
        }

        // The stamp is refreshed on every send, so the AnswerKeep window counts from the latest
        // question.
        AskedAt[container] = Time.time;
        container.m_nview.InvokeRPC("RPC_RequestStack", playerID);
    }

    /// <summary>
    /// An owner's answer, true when it was for a chest asked about here. A "no" takes that chest out of every batch
    /// waiting on it, counted as refused.
    /// </summary>
    public static bool TakeAnswer(Container container, long sender, bool granted)
    {
        // Our own messages are ignored, and so are answers for chests never asked about or already
        // pruned from AskedAt; both return false.
        if (sender == ZNet.GetUID() || !AskedAt.ContainsKey(container))
        {
            return false;
        }

        // A granted answer changes nothing here; Wait notices the change of owner on its own.
        if (!granted)
        {
            Safely.Run("Chests", () =>
            {
                foreach (Batch batch in Pending)
                {
                    // Remove returns false for batches that are not waiting on this chest, so each
                    // batch counts a refusal at most once.
                    if (batch.Waiting.Remove(container))
                    {
                        batch.Refused++;
                    }
                }
            });
        }

        return true;
    }

    private static IEnumerator Wait(Batch batch)
    {
        // The timeout counts from the start of the coroutine, which Request starts right after
        // sending.
        float end = Time.time + OwnTimeout;
        while (batch.Waiting.Count > 0 && Time.time < end)
        {
            // Yielding first gives ownership at least one frame to change before the first check.
            yield return null;
            // Without a local player the loop ends, and every chest still waited on is counted as
            // unanswered below.
            if (Player.m_localPlayer == null)
            {
                break;
            }

            // Iterates a copy of the keys, because entries are removed inside the loop.
            foreach (Container container in new List<Container>(batch.Waiting.Keys))
            {
                // A chest that was destroyed or unloaded is dropped without being counted as
                // refused or unanswered.
                if (container == null || container.m_nview == null || !container.m_nview.IsValid())
                {
                    batch.Waiting.Remove(container);
                }
                else if (!container.IsOwner())
                {
                    // If the owner is unchanged, the question is still open and the chest stays in
                    // the batch.
                    if (container.m_nview.GetZDO().GetOwner() != batch.Waiting[container])
                    {
                        // Someone else got there first.
                        batch.Waiting.Remove(container);
                        batch.Unanswered++;
                    }
                }
                else
                {
                    // Ours now: load what it holds before using it.
                    batch.Waiting.Remove(container);
                    try
                    {
                        // Load runs before Use, so the callback reads the inventory after
                        // ownership has arrived.
                        container.Load();
                        batch.Use(container);
                    }
                    catch (System.Exception ex)
                    {
                        Safely.Log("Chests", ex);
                    }
                }
            }
        }

        // Whatever is still waited on had no answer.
        batch.Unanswered += batch.Waiting.Count;
        batch.Waiting.Clear();
        Pending.Remove(batch);
        Safely.Run("Chests", () => batch.Done(batch));
    }
}
