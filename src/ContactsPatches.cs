/*
 * Spreads the contacts dialog's first population over many updates instead of building every row
 * at once. Harmony rewrites the dialog's attach enumeration into Start, which snapshots and sorts
 * contacts on a background thread. It also rewrites the update loop's sort-flag read into
 * UpdateLoading, which creates rows in batches with skipped updates between them and reserves
 * scroll height with a spacer slot. While loading, updates for rows not yet built are deferred,
 * sort requests are held back, and selections build their row on demand. Search resets queue
 * hidden rows for batched reactivation through the same loop, and all per-dialog state lives in
 * weak tables cleared on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using FrooxEngine;
using FrooxEngine.UIX;
using HarmonyLib;
using SkyFrost.Base;

namespace SmoothContacts;

internal static class ContactsPatches
{
	/// <summary>
	/// Both settings stay null until BindSettings runs, and UpdateLoading reads them, so binding
	/// must happen before any patched dialog updates.
	/// </summary>
	internal static ConfigEntry<int> BatchSize = null!;
	internal static ConfigEntry<int> PauseUpdates = null!;
	/// <summary>
	/// ConditionalWeakTable entries do not keep a dialog alive. An entry in Pending by itself means
	/// the dialog is still loading.
	/// </summary>
	internal static readonly ConditionalWeakTable<ContactsDialog, Loading> Pending = [];
	/// <summary>
	/// Rows hidden by a previous search that are waiting to be reactivated, lowest OrderOffset
	/// first.
	/// </summary>
	internal static readonly ConditionalWeakTable<ContactsDialog, PriorityQueue<ContactItem, long>> Restoring = [];
	/// <summary>
	/// Updates still to skip before the next batch, boxed so UpdateLoading can count it down in
	/// place.
	/// </summary>
	private static readonly ConditionalWeakTable<ContactsDialog, StrongBox<int>> Pauses = [];
	/// <summary>
	/// Accessors for private dialog fields, found by name. sortList is the flag the dialog's update
	/// reads to decide whether to re-sort.
	/// </summary>
	internal static readonly AccessTools.FieldRef<ContactsDialog, Dictionary<string, ContactItem>> Items = AccessTools.FieldRefAccess<ContactsDialog, Dictionary<string, ContactItem>>("_contactItems");
	private static readonly AccessTools.FieldRef<ContactsDialog, List<ContactItem>> SearchResults = AccessTools.FieldRefAccess<ContactsDialog, List<ContactItem>>("_searchResultItems");
	internal static readonly AccessTools.FieldRef<ContactsDialog, bool> SortRequested = AccessTools.FieldRefAccess<ContactsDialog, bool>("sortList");
	private static readonly AccessTools.FieldRef<ContactsDialog, SyncRef<TextField>> Search = AccessTools.FieldRefAccess<ContactsDialog, SyncRef<TextField>>("_searchBar");
	private static readonly AccessTools.FieldRef<ContactsDialog, UIBuilder> ListUI = AccessTools.FieldRefAccess<ContactsDialog, UIBuilder>("listUi");

	/// <summary>
	/// Optional error sink; when null, errors are dropped silently.
	/// </summary>
	internal static Action<Exception>? ReportError;

	/// <summary>
	/// Load state for one dialog, created by Start and removed by EndLoading.
	/// </summary>
	internal sealed class Loading(ContactManager manager, Action<ContactData> update)
	{
		internal readonly ContactManager Manager = manager;
		internal readonly Action<ContactData> Update = update;
		/// <summary>
		/// Null until the background snapshot is installed; UpdateLoading and BeforeSelect wait on
		/// it. Deferred contacts are appended at the end.
		/// </summary>
		internal List<ContactData>? Contacts;
		/// <summary>
		/// Maps each UserId to its row index in Contacts.
		/// </summary>
		internal Dictionary<string, int> Order = [];
		/// <summary>
		/// Latest data for contacts that changed before their row existed, keyed by UserId so
		/// repeats overwrite.
		/// </summary>
		internal readonly Dictionary<string, ContactData> Deferred = [];
		internal int Position;
		/// <summary>
		/// True only while Generate runs the dialog's own item update, so BeforeItem and
		/// RequestItemSort let that call through.
		/// </summary>
		internal bool Creating;
		internal string? Selection;
		internal Slot? Spacer;
		/// <summary>
		/// -1 means the rows have not been counted yet; 0 means the spacer is retired for this
		/// load.
		/// </summary>
		internal int ReservedRows = -1;
		private long extraRows;

		/// <summary>
		/// Returns the row index times 100, so index 7 gives 700. An id missing from Order takes
		/// the next slot past the list: with 40 contacts, the first two such ids get 4000 and 4100.
		/// </summary>
		internal long RowOrder(string id)
		{
			long row = this.Order.TryGetValue(id, out int existing)
				? existing
				: this.Contacts!.Count + this.extraRows++;
			return row * 100;
		}

		/// <summary>
		/// Advances Position by up to remaining, but never past the end. For example, with 12
		/// contacts, Position 10 and remaining 5, it returns (10, 12).
		/// </summary>
		internal (int, int) TakeBatch(int remaining)
		{
			int start = this.Position;
			this.Position += Math.Min(remaining, this.Contacts!.Count - this.Position);
			return (start, this.Position);
		}

		/// <summary>
		/// Setting ReservedRows to 0 makes UpdateSpacer return early from now on. The slot is
		/// destroyed only if it still exists.
		/// </summary>
		internal void ClearSpacer()
		{
			this.ReservedRows = 0;
			Slot? spacer = this.Spacer;
			this.Spacer = null;
			if (spacer is not null && !spacer.IsRemoved)
				spacer.Destroy();
		}
	}

	internal static void BindSettings(ConfigFile config)
	{
		BatchSize = config.Bind(
			"Loading",
			"Batch size",
			5,
			"Maximum contacts to create or restore per batch. Values below 1 are treated as 1. Applies to the next batch.");
		PauseUpdates = config.Bind(
			"Loading",
			"Updates to skip",
			1,
			"Updates to skip between batches. 0 or less runs every update. "
				+ "Decreases shorten the current wait; increases apply after the next batch. No restart required.");
	}

	/// <summary>
	/// Runs each transpiler once against the unpatched instructions before any Patch call. An
	/// unexpected method shape then throws while the dialog is still fully unpatched, rather than
	/// half patched.
	/// </summary>
	internal static void Apply(Harmony harmony)
	{
		MethodInfo attach = DialogMethod("OnAttach");
		MethodInfo update = DialogMethod("OnCommonUpdate");
		MethodInfo activate = DialogMethod("OnActivated");
		MethodInfo contact = DialogMethod("UpdateContactItem", typeof(ContactData));
		MethodInfo openContact = DialogMethod("OpenContactPage", typeof(string));
		MethodInfo setSelection = DialogMethod("set_SelectedContactId", typeof(string));
		MethodInfo search = DialogMethod("SearchTextChanged", typeof(TextEditor));
		MethodInfo dispose = DialogMethod("OnDispose");
		_ = TranspileAttach(PatchProcessor.GetOriginalInstructions(attach)).ToList();
		_ = TranspileSort(PatchProcessor.GetOriginalInstructions(update), update).ToList();
		_ = TranspileSort(PatchProcessor.GetOriginalInstructions(activate), activate).ToList();
		_ = TranspileSort(PatchProcessor.GetOriginalInstructions(contact), contact).ToList();
		_ = TranspileSearch(PatchProcessor.GetOriginalInstructions(search)).ToList();
		harmony.Patch(attach, transpiler: PatchMethod(nameof(TranspileAttach)));
		harmony.Patch(update, transpiler: PatchMethod(nameof(TranspileSort)));
		harmony.Patch(activate, transpiler: PatchMethod(nameof(TranspileSort)));
		harmony.Patch(contact, prefix: PatchMethod(nameof(BeforeItem)), transpiler: PatchMethod(nameof(TranspileSort)));
		// Both selection entry points share BeforeSelect, whose second parameter binds by position
		// to the string id.
		harmony.Patch(openContact, prefix: PatchMethod(nameof(BeforeSelect)));
		harmony.Patch(setSelection, prefix: PatchMethod(nameof(BeforeSelect)));
		harmony.Patch(search, prefix: PatchMethod(nameof(BeforeSearch)), transpiler: PatchMethod(nameof(TranspileSearch)));
		harmony.Patch(dispose, prefix: PatchMethod(nameof(OnDispose)));
	}

	/// <summary>
	/// Expects exactly one ForeachContactData call whose argument is built as ldarg.0, ldftn of an
	/// instance dialog method, newobj, meaning a delegate bound to the dialog. Only the call itself
	/// is swapped: the manager and the delegate stay on the stack and become Start's two arguments.
	/// </summary>
	internal static IEnumerable<CodeInstruction> TranspileAttach(IEnumerable<CodeInstruction> instructions)
	{
		var code = instructions.ToList();
		MethodInfo enumerate = AccessTools.Method(typeof(ContactManager), nameof(ContactManager.ForeachContactData))!;
		var synchronousCalls = code
			.Select((instruction, index) => (instruction, index))
			.Where(pair => pair.instruction.Calls(enumerate))
			.ToArray();
		if (synchronousCalls.Length != 1)
			throw new InvalidOperationException($"Expected one initial contact enumeration call; found {synchronousCalls.Length}.");

		int call = synchronousCalls[0].index;
		if (call < 3 || code[call - 3].opcode != OpCodes.Ldarg_0 ||
			code[call - 2].opcode != OpCodes.Ldftn ||
			code[call - 2].operand is not MethodInfo update || update.IsStatic ||
			update.DeclaringType != typeof(ContactsDialog) ||
			code[call - 1].opcode != OpCodes.Newobj)
			throw new InvalidOperationException("The initial contact callback has an unexpected format.");

		code[call].opcode = OpCodes.Call;
		code[call].operand = AccessTools.Method(typeof(ContactsPatches), nameof(Start));
		return code;
	}

	/// <summary>
	/// In OnCommonUpdate, the single ldfld of sortList becomes a call to UpdateLoading, which takes
	/// the same dialog reference and leaves a bool. In OnActivated and UpdateContactItem, the
	/// single stfld becomes a call taking (dialog, value), routed to RequestActivationSort or
	/// RequestItemSort.
	/// </summary>
	internal static IEnumerable<CodeInstruction> TranspileSort(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
	{
		var code = instructions.ToList();
		FieldInfo flag = AccessTools.Field(typeof(ContactsDialog), "sortList")!;
		bool writing = __originalMethod.Name != "OnCommonUpdate";
		var accesses = code.Where(op => op.opcode == (writing ? OpCodes.Stfld : OpCodes.Ldfld) && Equals(op.operand, flag)).ToArray();
		if (accesses.Length != 1)
			throw new InvalidOperationException($"Expected one sort flag access; found {accesses.Length}.");

		accesses[0].opcode = OpCodes.Call;
		accesses[0].operand = AccessTools.Method(
			typeof(ContactsPatches),
			!writing ? nameof(UpdateLoading)
				: __originalMethod.Name == "OnActivated"
					? nameof(RequestActivationSort)
					: nameof(RequestItemSort));
		return code;
	}

	/// <summary>
	/// The search handler must have exactly two ActiveSelf setter calls, the first fed a constant
	/// true. Swapping that ldc.i4.1 for ldarg.0 and the setter for QueueRestore turns the
	/// activation into QueueRestore(slot, dialog); the second call is left alone.
	/// </summary>
	internal static IEnumerable<CodeInstruction> TranspileSearch(IEnumerable<CodeInstruction> instructions)
	{
		var code = instructions.ToList();
		MethodInfo target = AccessTools.PropertySetter(typeof(Slot), nameof(Slot.ActiveSelf))!;
		var calls = code.Select((op, i) => (op, i)).Where(p => p.op.Calls(target)).ToArray();
		if (calls.Length != 2)
			throw new InvalidOperationException("The search visibility updates have an unexpected format.");

		(CodeInstruction op, int i) = calls[0];
		if (i == 0 || code[i - 1].opcode != OpCodes.Ldc_I4_1)
			throw new InvalidOperationException("The search reset activation has an unexpected format.");

		code[i - 1].opcode = OpCodes.Ldarg_0;
		op.opcode = OpCodes.Call;
		op.operand = AccessTools.Method(typeof(ContactsPatches), nameof(QueueRestore));
		return code;
	}

	/// <summary>
	/// Looks only at methods declared on the dialog type; a missing one throws before anything is
	/// patched.
	/// </summary>
	internal static MethodInfo DialogMethod(string name, params Type[] parameters)
	{
		return AccessTools.DeclaredMethod(typeof(ContactsDialog), name, parameters)
			?? throw new MissingMethodException(typeof(ContactsDialog).FullName, name);
	}

	internal static HarmonyMethod PatchMethod(string name) =>
		new(typeof(ContactsPatches), name);

	/// <summary>
	/// Tuples compare element by element: unread first, then group (sociable 0, online 1, requested
	/// 2, away 3, busy 4, other 5, partially migrated 10), then newest message first via negated
	/// ticks, then username. An unread busy contact (0,4,…) sorts before a read sociable one
	/// (1,0,…).
	/// </summary>
	internal static (int, int, long, string) SortKey(Contact contact, OnlineStatus status, bool unread)
	{
		int group = contact.IsPartiallyMigrated ? 10
			: contact.ContactStatus == ContactStatus.Requested ? 2
			: status switch
			{
				OnlineStatus.Sociable => 0,
				OnlineStatus.Online => 1,
				OnlineStatus.Away => 3,
				OnlineStatus.Busy => 4,
				_ => 5,
			};
		return (unread ? 0 : 1, group, -contact.LatestMessageTime.Ticks, contact.ContactUsername);
	}

	/// <summary>
	/// OrderBy is stable, so equal keys keep snapshot order. ToDictionary throws on a repeated
	/// UserId, and Start routes that failure to Abort.
	/// </summary>
	internal static (List<ContactData> Contacts, Dictionary<string, int> Order) Prepare(
		List<ContactData> snapshot,
		Func<ContactData, int> unreadCount)
	{
		var prepared = snapshot
			.Select(data => (Data: data, Key: SortKey(data.Contact, data.CurrentStatus?.OnlineStatus ?? default, unreadCount(data) > 0)))
			.OrderBy(entry => entry.Key)
			.ToArray();
		return (
			prepared.Select(entry => entry.Data).ToList(),
			prepared.Select((entry, index) => (entry.Data.UserId, index)).ToDictionary(entry => entry.UserId, entry => entry.index));
	}

	/// <summary>
	/// Replaces the dialog's synchronous enumeration. If the delegate is not bound to a dialog, it
	/// falls back to enumerating directly. The sort flag is cleared because row order comes from
	/// the snapshot instead.
	/// </summary>
	private static void Start(ContactManager manager, Action<ContactData> update)
	{
		if (update.Target is not ContactsDialog dialog)
		{
			ReportError?.Invoke(new InvalidOperationException("Unexpected contact loading target; using the original enumeration."));
			manager.ForeachContactData(update);
			return;
		}

		var state = new Loading(manager, update);
		Pending.Add(dialog, state);
		SortRequested(dialog) = false;
		MessageManager messages = dialog.Cloud.Messages;
		dialog.StartTask(async () =>
		{
			// Snapshot contacts and read unread counts on a background thread.
			Exception? failure = null;
			(List<ContactData> Contacts, Dictionary<string, int> Order) prepared = ([], []);
			try
			{
				await default(ToBackground);
				var snapshot = new List<ContactData>();
				manager.ForeachContactData(snapshot.Add);
				prepared = Prepare(snapshot, data => messages.GetUserMessages(data.UserId)?.UnreadCount ?? 0);
			}
			catch (Exception exception)
			{
				failure = exception;
			}

			// Back on the world thread, the result is dropped if the dialog is gone or its load
			// was ended or replaced meanwhile. A background failure is rethrown here so Abort runs
			// on the world thread.
			await default(ToWorld);
			if (dialog.IsDisposed || dialog.IsDestroyed ||
				!Pending.TryGetValue(dialog, out Loading? current) || !ReferenceEquals(current, state))
				return;
			try
			{
				if (failure is not null)
					throw failure;
				(state.Contacts, state.Order) = prepared;
			}
			catch (Exception exception)
			{
				Abort(dialog, exception);
			}
		});
	}

	/// <summary>
	/// Keeps the scroll content at its eventual height by sizing one slot for the rows not yet
	/// created. ReservedRows is counted once, over contacts that are not hidden.
	/// </summary>
	private static void UpdateSpacer(ContactsDialog dialog, Loading state)
	{
		if (state.ReservedRows == 0)
			return;

		if (state.ReservedRows < 0)
			state.ReservedRows = state.Contacts!.Count(data => !data.Contact.ShouldBeHidden);
		int missing = state.ReservedRows - Items(dialog).Count;
		Slot root = ListUI(dialog).Root;
		VerticalLayout? layout = root.GetComponent<VerticalLayout>();
		// With no rows missing, or no vertical layout to measure, the spacer is retired for the
		// rest of the load.
		if (missing <= 0 || layout is null)
		{
			state.ClearSpacer();
			return;
		}
		if (state.Spacer is null)
		{
			state.Spacer = root.AddSlot("SmoothContacts Spacer");
			// long.MaxValue keeps the spacer after every row, since row offsets come from
			// RowOrder.
			state.Spacer.OrderOffset = long.MaxValue;
			state.Spacer.AttachComponent<RectTransform>();
			state.Spacer.AttachComponent<LayoutElement>();
		}
		const float itemHeight = 32;
		float spacing = layout.Spacing.Value;
		// Rows are 32 high with spacing between them, so 10 missing rows with spacing 4 give
		// 10*36-4 = 356.
		float height = missing * (itemHeight + spacing) - spacing;
		LayoutElement element = state.Spacer.GetComponent<LayoutElement>()!;
		element.MinHeight.Value = element.PreferredHeight.Value = height;
	}

	/// <summary>
	/// Stands in for the update loop's read of the sort flag. While a load is pending it returns
	/// false, because rows are placed by OrderOffset; otherwise it passes the flag through.
	/// Restoring and creating share one batch budget per call.
	/// </summary>
	internal static bool UpdateLoading(ContactsDialog dialog)
	{
		bool loading = Pending.TryGetValue(dialog, out Loading? state);
		bool draining = Restoring.TryGetValue(dialog, out PriorityQueue<ContactItem, long>? queued);
		if (!loading && !draining)
			return SortRequested(dialog);

		int batch = Math.Max(1, BatchSize.Value);
		int remaining = batch;
		StrongBox<int> pause = Pauses.GetValue(dialog, _ => new StrongBox<int>());
		try
		{
			// A selection held back by BeforeSelect is replayed once contacts are ready;
			// OpenContactPage re-enters BeforeSelect, which builds the row.
			if (state?.Contacts is not null && state.Selection is { } selected)
			{
				state.Selection = null;
				dialog.OpenContactPage(selected);
			}

			// Clamping to the current setting lets a lowered value cut the wait short. A raised
			// value takes effect only when the finally block reloads it after work is done.
			pause.Value = Math.Min(pause.Value, Math.Max(0, PauseUpdates.Value));
			if (pause.Value > 0)
			{
				pause.Value--;
				return !loading && SortRequested(dialog);
			}

			if (draining)
			{
				// A failure on one row is reported and skipped, so the rest of the queue still
				// drains.
				while (remaining > 0 && queued!.TryDequeue(out ContactItem? item, out _))
				{
					remaining--;
					try
					{
						if (!item.IsRemoved && !item.Slot.ActiveSelf)
							item.Slot.ActiveSelf = true;
					}
					catch (Exception exception)
					{
						ReportError?.Invoke(exception);
					}
				}
				if (queued!.Count == 0)
					_ = Restoring.Remove(dialog);
			}

			if (!loading)
				return SortRequested(dialog);

			if (state!.Contacts is not { } contacts)
				return false;

			string term = NormalizeQuery(Search(dialog).Target.TargetString);
			// Deferred contacts join only once the snapshot is exhausted, each at the next row
			// index, so they are built after all sorted rows.
			if (state.Position == contacts.Count)
			{
				foreach (KeyValuePair<string, ContactData> pending in state.Deferred)
				{
					state.Order[pending.Key] = contacts.Count;
					contacts.Add(pending.Value);
				}
				state.Deferred.Clear();
			}
			var (start, end) = state.TakeBatch(remaining);
			remaining -= end - start;
			for (int i = start; i < end; i++)
				Generate(dialog, state, contacts[i], term);

			// Loading ends when both the list and the deferrals are used up; otherwise the spacer
			// shrinks to the rows still missing.
			if (state.Position == contacts.Count && state.Deferred.Count == 0)
				EndLoading(dialog);
			else
				UpdateSpacer(dialog, state);
		}
		catch (Exception exception)
		{
			Abort(dialog, exception);
		}
		finally
		{
			// The pause restarts only if this update did work. With batch 5 and nothing created,
			// remaining stays 5 and no pause is set.
			if (remaining < batch)
				pause.Value = Math.Max(0, PauseUpdates.Value);
			// Drops the pause counter once nothing is loading or restoring, so the next activity
			// starts without waiting.
			if (!Pending.TryGetValue(dialog, out _) && !Restoring.TryGetValue(dialog, out _))
				_ = Pauses.Remove(dialog);
		}
		return false;
	}

	/// <summary>
	/// Prefers newer deferred data, skips rows that already exist, and skips contacts whose current
	/// manager object is not the snapshotted one. Creating lets the dialog's update run while its
	/// sort write is ignored. The new row then gets its sorted offset and is hidden if an active
	/// search term does not match.
	/// </summary>
	internal static void Generate(ContactsDialog dialog, Loading state, ContactData data, string term)
	{
		if (state.Deferred.Remove(data.UserId, out ContactData? latest))
			data = latest;
		if (Items(dialog).ContainsKey(data.UserId))
			return;
		if (!ReferenceEquals(state.Manager.GetContact(data.UserId), data.Contact))
			return;
		state.Creating = true;
		try
		{
			state.Update(data);
			if (Items(dialog).TryGetValue(data.UserId, out ContactItem? item))
			{
				item.Slot.OrderOffset = state.RowOrder(data.UserId);
				if (term.Length > 0 && !MatchesSearch(item.Username, item.AlternateNames, term))
					item.Slot.ActiveSelf = false;
			}
		}
		finally
		{
			state.Creating = false;
		}
	}

	/// <summary>
	/// Returning false skips the dialog's own method. An existing row or a search hit needs nothing
	/// more. Before contacts are ready, or while the dialog slot is inactive, only the newest id is
	/// kept for UpdateLoading to replay. Otherwise the row is built ahead of its batch, searching
	/// the manager for ids outside the snapshot; a failure ends loading and is rethrown.
	/// </summary>
	internal static bool BeforeSelect(ContactsDialog __instance, string __0)
	{
		if (string.IsNullOrEmpty(__0) || !Pending.TryGetValue(__instance, out Loading? state))
			return true;

		state.Selection = null;
		if (Items(__instance).ContainsKey(__0) ||
			SearchResults(__instance).Any(item => item.Contact.ContactUserId == __0))
			return true;

		if (state.Contacts is null || !__instance.Slot.IsActive)
		{
			state.Selection = __0;
			return false;
		}

		try
		{
			ContactData? data = null;
			if (state.Order.TryGetValue(__0, out int index))
				data = state.Contacts[index];
			else
				state.Manager.ForeachContactData(candidate =>
				{
					if (candidate.UserId == __0)
						data = candidate;
				});
			if (data is not null)
				Generate(__instance, state, data, NormalizeQuery(Search(__instance).Target.TargetString));
			if (Items(__instance).ContainsKey(__0))
				UpdateSpacer(__instance, state);
			else
				state.ClearSpacer();
		}
		catch (Exception exception)
		{
			Abort(__instance, exception);
			throw;
		}
		return true;
	}

	/// <summary>
	/// While loading, updates for rows not yet built, arriving outside Generate, are stored and
	/// skipped. Setting the sort flag makes the dialog sort once loading ends.
	/// </summary>
	internal static bool BeforeItem(ContactsDialog __instance, ContactData __0)
	{
		if (Pending.TryGetValue(__instance, out Loading? state) &&
			!state.Creating && !Items(__instance).ContainsKey(__0.UserId))
		{
			state.Deferred[__0.UserId] = __0;
			SortRequested(__instance) = true;
			return false;
		}
		return true;
	}

	/// <summary>
	/// A new search drops queued restores and the pause, and retires the spacer for the rest of the
	/// load.
	/// </summary>
	internal static void BeforeSearch(ContactsDialog __instance)
	{
		_ = Restoring.Remove(__instance);
		_ = Pauses.Remove(__instance);
		if (Pending.TryGetValue(__instance, out Loading? state))
			state.ClearSpacer();
	}

	/// <summary>
	/// Receives the slot the search handler would activate, plus the dialog. Only inactive slots
	/// are queued, by OrderOffset, so top rows come back first.
	/// </summary>
	internal static void QueueRestore(Slot slot, ContactsDialog dialog)
	{
		if (!slot.ActiveSelf)
			Restoring.GetValue(dialog, _ => new PriorityQueue<ContactItem, long>())
				.Enqueue(slot.GetComponent<ContactItem>()!, slot.OrderOffset);
	}

	/// <summary>
	/// Null becomes an empty string, which MatchesSearch treats as matching everything.
	/// </summary>
	internal static string NormalizeQuery(string? query) => query?.Trim().ToLower() ?? "";

	/// <summary>
	/// The username prefix check ignores case; alternate names are compared case-sensitively
	/// against the already lowercased term.
	/// </summary>
	internal static bool MatchesSearch(string username, IEnumerable<string> alternateNames, string term)
	{
		if (term.Length == 0 || username.StartsWith(term, StringComparison.InvariantCultureIgnoreCase))
			return true;
		foreach (string name in alternateNames)
			if (name.StartsWith(term, StringComparison.InvariantCulture))
				return true;
		return false;
	}

	/// <summary>
	/// Sort requests from activation are dropped while loading.
	/// </summary>
	internal static void RequestActivationSort(ContactsDialog dialog, bool requested)
	{
		if (!Pending.TryGetValue(dialog, out _))
			SortRequested(dialog) = requested;
	}

	/// <summary>
	/// Sort writes from item updates are ignored only while Generate is creating a row.
	/// </summary>
	internal static void RequestItemSort(ContactsDialog dialog, bool requested)
	{
		if (!Pending.TryGetValue(dialog, out Loading? state) || !state.Creating)
			SortRequested(dialog) = requested;
	}

	/// <summary>
	/// Ending the load and requesting a sort lets the dialog order whatever rows exist in its usual
	/// way.
	/// </summary>
	private static void Abort(ContactsDialog dialog, Exception error)
	{
		EndLoading(dialog);
		SortRequested(dialog) = true;
		ReportError?.Invoke(error);
	}

	private static void EndLoading(ContactsDialog dialog)
	{
		if (Pending.TryGetValue(dialog, out Loading? loading))
			loading.ClearSpacer();
		_ = Pending.Remove(dialog);
	}

	/// <summary>
	/// Clears all three tables so no batch or restore runs for a disposed dialog.
	/// </summary>
	internal static void OnDispose(ContactsDialog __instance)
	{
		EndLoading(__instance);
		_ = Restoring.Remove(__instance);
		_ = Pauses.Remove(__instance);
	}
}
