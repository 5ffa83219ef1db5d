/*
 * Exposes reward events to other plugins and keeps the server-side records behind them. Each chest
 * reward becomes a ChoiceRewardRecord keyed by a ChoiceId built from a session Guid, a run counter
 * and a per-run reward counter. A record moves from Pending to Granting and ends as Succeeded or
 * Cancelled; along the way it may be bound to successive pickers. Changes queue notifications that
 * Flush delivers in order, so a subscriber that causes another change does not re-enter delivery.
 * Tooltip fragments from subscribers are appended to a candidate's text within length and markup
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;
using UnityEngine.Networking;

namespace ThreeChoiceChests
{
    public readonly struct ChoiceId : IEquatable<ChoiceId>
    {
        public Guid SessionId { get; } public ulong RunNumber { get; } public ulong RewardNumber { get; }
        public ChoiceId(Guid sessionId, ulong runNumber, ulong rewardNumber)
        {
            // Zero and empty values are rejected, so default(ChoiceId), whose fields are all zero,
            // never equals an identity that was actually issued.
            if (sessionId == Guid.Empty || runNumber == 0 || rewardNumber == 0) throw new ArgumentException("A choice identity requires a session and nonzero scope/reward sequence.");
            SessionId = sessionId; RunNumber = runNumber; RewardNumber = rewardNumber;
        }
        public bool Equals(ChoiceId other) => SessionId == other.SessionId && RunNumber == other.RunNumber && RewardNumber == other.RewardNumber;
        public override bool Equals(object obj) => obj is ChoiceId id && Equals(id);
        public override int GetHashCode() => (((SessionId.GetHashCode() * 397) ^ RunNumber.GetHashCode()) * 397) ^ RewardNumber.GetHashCode();
        /// <summary>
        /// The "N" format writes the Guid as 32 hex digits without hyphens, followed by the run and
        /// reward counters, for example ".../2/5" for the fifth reward of the second run.
        /// </summary>
        public override string ToString() => SessionId.ToString("N") + "/" + RunNumber + "/" + RewardNumber;
        public static bool operator ==(ChoiceId left, ChoiceId right) => left.Equals(right);
        public static bool operator !=(ChoiceId left, ChoiceId right) => !left.Equals(right);
    }

    public readonly struct ChoiceCandidate
    {
        public int Index { get; } public UniquePickup Pickup { get; } public bool Available { get; }
        internal ChoiceCandidate(int index, UniquePickup pickup, bool available) { Index = index; Pickup = pickup; Available = available; }
    }

    public sealed class ChoiceSnapshot
    {
        public ChoiceId Id { get; } public CharacterMaster Owner { get; } public uint OwnerNetId { get; } public uint RunNetId { get; }
        public UniquePickup FirstPickup { get; } public IReadOnlyList<ChoiceCandidate> Candidates { get; }
        internal ChoiceSnapshot(ChoiceId id, CharacterMaster owner, uint runId, UniquePickup first, PickupPickerController.Option[] options)
        {
            Id = id; Owner = owner; OwnerNetId = owner ? owner.netId.Value : 0; RunNetId = runId; FirstPickup = first;
            // Copies each option's pickup and availability into a new array behind a read-only
            // wrapper, so later changes to the picker's options do not alter the snapshot. Index
            // keeps each candidate's original position.
            var copy = new ChoiceCandidate[options.Length]; for (int i = 0; i < copy.Length; i++) copy[i] = new ChoiceCandidate(i, options[i].pickup, options[i].available);
            Candidates = new ReadOnlyCollection<ChoiceCandidate>(copy);
        }
    }

    public sealed class ChoiceBinding
    {
        public ChoiceSnapshot Reward { get; } public PickupPickerController Picker { get; } public uint PickerNetId { get; } public ulong DisplayNumber { get; }
        internal ChoiceBinding(ChoiceSnapshot reward, PickupPickerController picker, ulong display) { Reward = reward; Picker = picker; PickerNetId = picker ? picker.netId.Value : 0; DisplayNumber = display; }
    }
    public sealed class ChoiceSuccess
    {
        public ChoiceSnapshot Reward { get; } public uint PickerNetId { get; } public int SelectedIndex { get; } public UniquePickup SelectedPickup { get; }
        internal ChoiceSuccess(ChoiceSnapshot reward, uint pickerId, int index, UniquePickup pickup) { Reward = reward; PickerNetId = pickerId; SelectedIndex = index; SelectedPickup = pickup; }
    }
    public sealed class ChoiceCancellation
    {
        public ChoiceSnapshot Reward { get; } public uint LastPickerNetId { get; } public ChoiceCancellationReason Reason { get; }
        internal ChoiceCancellation(ChoiceSnapshot reward, uint pickerId, ChoiceCancellationReason reason) { Reward = reward; LastPickerNetId = pickerId; Reason = reason; }
    }
    public sealed class CandidateTooltipContext
    {
        public PickupPickerController Picker { get; } public uint PickerNetId { get; } public CharacterMaster Owner { get; } public uint OwnerNetId { get; } public uint RunNetId { get; } public ChoiceId? LogicalId { get; } public ChoiceCandidate Candidate { get; }
        /// <summary>
        /// Reads picker.netId without a check, so the picker must be live; ComposeBody checks this
        /// before it builds the context. RunNetId comes from the current Run.
        /// </summary>
        internal CandidateTooltipContext(PickupPickerController picker, CharacterMaster owner, ChoiceId? id, int index, PickupPickerController.Option option) { Picker = picker; PickerNetId = picker.netId.Value; Owner = owner; OwnerNetId = owner ? owner.netId.Value : 0; LogicalId = id; RunNetId = Run.instance ? Run.instance.netId.Value : 0; Candidate = new ChoiceCandidate(index, option.pickup, option.available); }
    }

    public static class ChoiceExtensionApi
    {
        public const int ApiVersion = 1;
        /// <summary>
        /// reportedFailures ensures each subscriber failure is logged only once. composing blocks a
        /// nested call to ComposeBody while handlers run.
        /// </summary>
        private static readonly HashSet<string> reportedFailures = new HashSet<string>(); private static bool composing;
        public static event Action<ChoiceSnapshot> RewardQueued; public static event Action<ChoiceBinding> PickerBound;
        public static event Action<ChoiceSuccess> RewardSucceeded; public static event Action<ChoiceCancellation> RewardCancelled; public static event Func<CandidateTooltipContext, string> CandidateText;
        /// <summary>
        /// Always false on clients, because bindings are recorded only on the server.
        /// </summary>
        public static bool TryGetServerBinding(PickupPickerController picker, out ChoiceBinding binding) { binding = null; return NetworkServer.active && ChoiceExtensionRuntime.TryGetBinding(picker, out binding); }
        internal static bool HasCandidateText => CandidateText != null;
        internal static void SendQueued(ChoiceSnapshot value) { Send(RewardQueued, value, "RewardQueued"); }
        internal static void SendBound(ChoiceBinding value) { Send(PickerBound, value, "PickerBound"); }
        internal static void SendSuccess(ChoiceSuccess value) { Send(RewardSucceeded, value, "RewardSucceeded"); }
        internal static void SendCancellation(ChoiceCancellation value) { Send(RewardCancelled, value, "RewardCancelled"); }
        /// <summary>
        /// Invokes each subscriber on its own, so a handler that throws is reported and the
        /// remaining handlers still run.
        /// </summary>
        private static void Send<T>(Action<T> handlers, T value, string name) { if (handlers == null) return; foreach (Action<T> handler in handlers.GetInvocationList()) { try { handler(value); } catch (Exception error) { ReportFailure(name, handler, error); } } }
        private static void ReportFailure(string name, Delegate handler, Exception ex)
        {
            // The key joins the event name, the handler's declaring type and method, and the
            // exception type, so the same failure is logged once. After 8 distinct keys, nothing
            // more is logged.
            if (reportedFailures.Count >= 8) return; string key = name + ":" + handler.Method.DeclaringType?.FullName + ":" + handler.Method.Name + ":" + ex.GetType().FullName;
            if (reportedFailures.Add(key)) ThreeChoiceChestsPlugin.WriteLog("[Choice Extension] " + key + "; subscriber skipped.\n" + ex);
        }
        internal static string ComposeBody(PickupPickerController picker, int index, string original)
        {
            // Returns the text unchanged if there are no subscribers, the call is nested, the
            // picker is gone or lacks an OwnedChoiceMarker, or the index is outside options.
            var chain = CandidateText; if (chain == null || composing || !picker || !picker.GetComponent<OwnedChoiceMarker>() || picker.options == null || index < 0 || index >= picker.options.Length) return original;
            var prompt = picker.GetComponent<NetworkUIPromptController>(); var owner = prompt ? prompt.currentParticipantMaster : null;
            // LogicalId stays null on clients and for pickers that are not bound.
            ChoiceId? logical = TryGetServerBinding(picker, out var binding) ? binding.Reward.Id : null;
            var context = new CandidateTooltipContext(picker, owner, logical, index, picker.options[index]);
            string body = original; int added = 0; composing = true;
            try
            {
                foreach (Func<CandidateTooltipContext, string> handler in chain.GetInvocationList())
                {
                    // A handler may destroy the picker; the remaining handlers are skipped once it
                    // is gone.
                    if (!picker) break;
                    try
                    {
                        string fragment = handler(context);
                        if (string.IsNullOrWhiteSpace(fragment)) continue;
                        // A fragment may hold at most 1024 characters, all fragments together at
                        // most 4096, and its rich-text tags must be balanced. The separating
                        // newlines are not counted. For example, with 1000-character fragments the
                        // fourth brings added to 4000, and the fifth would reach 5000, so it is
                        // reported and dropped.
                        if (fragment.Length > 1024 || added + fragment.Length > 4096 || !TooltipFragment.IsBalanced(fragment)) throw new ArgumentException("Text fragment exceeds limits or contains unsupported/unbalanced rich text.");
                        body += "\n" + fragment; added += fragment.Length;
                    }
                    catch (Exception ex) { ReportFailure("CandidateText", handler, ex); }
                }
            }
            finally { composing = false; }
            return body;
        }
    }

    internal sealed class ChoiceRewardRecord
    {
        /// <summary>
        /// Queued keeps RewardQueued to one send per record. DeferredCancellation holds a cancel
        /// that arrived while a grant was in progress.
        /// </summary>
        internal readonly ChoiceSnapshot Snapshot; internal ChoiceRewardState State; internal bool Queued; internal ChoiceBinding Binding; internal ChoiceCancellationReason? DeferredCancellation;
        internal ChoiceRewardRecord(ChoiceSnapshot snapshot) { Snapshot = snapshot; }
        internal bool Terminal => State == ChoiceRewardState.Succeeded || State == ChoiceRewardState.Cancelled;
    }

    internal static class ChoiceExtensionRuntime
    {
        /// <summary>
        /// Created once when the class is loaded; it sets every ChoiceId apart from ids issued in
        /// other sessions.
        /// </summary>
        private static readonly Guid session = Guid.NewGuid();
        private static ulong runNumber, rewardNumber;
        /// <summary>
        /// scope is the Run whose rewards are being counted. closedScope remembers a Run whose
        /// scope was closed, so CreateReward does not open it again.
        /// </summary>
        private static Run scope, closedScope;
        private static readonly Dictionary<ChoiceId, ChoiceRewardRecord> rewards = new Dictionary<ChoiceId, ChoiceRewardRecord>();
        private static readonly Dictionary<PickupPickerController, ChoiceRewardRecord> bindings = new Dictionary<PickupPickerController, ChoiceRewardRecord>();
        private static readonly Queue<Action> notifications = new Queue<Action>(); private static bool dispatching;
        /// <summary>
        /// Cancels any records left over with reason NewRun first; a null run only closes the
        /// scope. The reward counter resets, so the first reward of each run gets number 1.
        /// </summary>
        internal static void BeginRun(Run run) { CloseScope(ChoiceCancellationReason.NewRun); if (run is object) { scope = run; closedScope = null; runNumber = checked(runNumber + 1); rewardNumber = 0; } }
        internal static ChoiceRewardRecord CreateReward(CharacterMaster owner, UniquePickup first, PickupPickerController.Option[] options)
        {
            if (!NetworkServer.active || !Run.instance) return null;
            // Opens a scope the first time a new Run creates a reward, unless that Run's scope was
            // already closed. In that case no record is made and null is returned.
            if (!ReferenceEquals(scope, Run.instance)) { if (ReferenceEquals(closedScope, Run.instance)) return null; BeginRun(Run.instance); }
            // The counter rises before the id is built. For example, the third reward in the
            // second run gets session/2/3, and Add never meets a duplicate within one scope.
            rewardNumber = checked(rewardNumber + 1); var record = new ChoiceRewardRecord(new ChoiceSnapshot(new ChoiceId(session, runNumber, rewardNumber), owner, Run.instance.netId.Value, first, options)); rewards.Add(record.Snapshot.Id, record); return record;
        }
        /// <summary>
        /// Sends RewardQueued once, and never for a finished record.
        /// </summary>
        internal static void NotifyQueued(ChoiceRewardRecord record) { if (record == null || record.Queued || record.Terminal) return; record.Queued = true; notifications.Enqueue(() => ChoiceExtensionApi.SendQueued(record.Snapshot)); Flush(); }
        internal static void Bind(ChoiceRewardRecord record, PickupPickerController picker)
        {
            if (record == null || record.Terminal || !picker || !rewards.ContainsKey(record.Snapshot.Id)) return;
            // Rebinding to the same picker does nothing. Otherwise the old picker's map entry is
            // removed, so only the newest picker resolves to the record.
            if (record.Binding?.Picker == picker) return; Detach(record);
            // Detach leaves record.Binding unchanged, so the display number continues: 1 for the
            // first picker, 2 after one rebind, and so on.
            var display = record.Binding == null ? 1UL : checked(record.Binding.DisplayNumber + 1); var binding = new ChoiceBinding(record.Snapshot, picker, display); record.Binding = binding;
            bindings[picker] = record; notifications.Enqueue(() => ChoiceExtensionApi.SendBound(binding)); Flush();
        }
        internal static bool TryGetBinding(PickupPickerController picker, out ChoiceBinding binding) { binding = null; if (!picker || !bindings.TryGetValue(picker, out var record) || record.Terminal) return false; binding = record.Binding; return true; }
        /// <summary>
        /// A grant may start only from Pending, with no cancel waiting, and while the record is
        /// still in the open scope.
        /// </summary>
        internal static bool BeginGrant(ChoiceRewardRecord record) { if (record == null || record.State != ChoiceRewardState.Pending || record.DeferredCancellation != null || !rewards.ContainsKey(record.Snapshot.Id)) return false; record.State = ChoiceRewardState.Granting; return true; }
        /// <summary>
        /// Success makes the record final, removes it and only queues the event, which is delivered
        /// at the next Flush. Failure returns it to Pending, and a cancel deferred during the grant
        /// then takes effect.
        /// </summary>
        internal static void FinishGrant(ChoiceRewardRecord record, bool granted, int index, UniquePickup pickup)
        {
            if (record == null || record.State != ChoiceRewardState.Granting) return;
            if (granted)
            {
                record.State = ChoiceRewardState.Succeeded; var success = new ChoiceSuccess(record.Snapshot, record.Binding?.PickerNetId ?? 0, index, pickup); Detach(record); rewards.Remove(record.Snapshot.Id);
                notifications.Enqueue(() => ChoiceExtensionApi.SendSuccess(success));
            }
            else { record.State = ChoiceRewardState.Pending; if (record.DeferredCancellation != null) Cancel(record, record.DeferredCancellation.Value); }
        }
        internal static void ReleaseDisplay(ChoiceRewardRecord record) { if (record != null) Detach(record); }
        private static void Detach(ChoiceRewardRecord record) { if (record.Binding?.Picker is object) bindings.Remove(record.Binding.Picker); }
        internal static void Cancel(ChoiceRewardRecord record, ChoiceCancellationReason reason)
        {
            if (record == null || record.Terminal) return;
            // During a grant the first reason wins and the picker is released at once. FinishGrant
            // applies that reason only if the grant fails.
            if (record.State == ChoiceRewardState.Granting) { record.DeferredCancellation ??= reason; Detach(record); return; }
            record.State = ChoiceRewardState.Cancelled; var cancellation = new ChoiceCancellation(record.Snapshot, record.Binding?.PickerNetId ?? 0, reason); Detach(record); rewards.Remove(record.Snapshot.Id);
            notifications.Enqueue(() => ChoiceExtensionApi.SendCancellation(cancellation));
        }
        /// <summary>
        /// Iterates over a copy, because Cancel removes entries from rewards. The closed Run is
        /// remembered so it cannot reopen.
        /// </summary>
        internal static void CloseScope(ChoiceCancellationReason reason) { foreach (var record in new List<ChoiceRewardRecord>(rewards.Values)) Cancel(record, reason); rewards.Clear(); bindings.Clear(); if (scope is object) closedScope = scope; scope = null; }
        internal static void Flush()
        {
            // A nested call returns at once, and the outer loop also delivers anything handlers
            // add to the queue. The finally block clears the flag even if a notification throws.
            if (dispatching) return; dispatching = true;
            try { while (notifications.Count > 0) notifications.Dequeue()(); }
            finally { dispatching = false; }
        }
    }
}
