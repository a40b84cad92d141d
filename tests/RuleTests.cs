/*
 * Checks ContactsPatches' rules without a running world: the order Prepare sorts a snapshot into,
 * how a search term matches names, how a Loading state hands out batches and row orders, and that
 * each transpiler throws InvalidOperationException on a method body not in the form it expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using FrooxEngine;
using HarmonyLib;
using SkyFrost.Base;
using Xunit;

namespace SmoothContacts.Tests;

public class RuleTests
{
	[Fact]
	public void PrepareSortsUnreadThenGroupThenNewestMessageThenUsername()
	{
		List<ContactData> snapshot =
		[
			Host.Contact("migrated", OnlineStatus.Sociable, migrated: true),
			Host.Contact("nostatus", null),
			Host.Contact("offline", OnlineStatus.Offline),
			Host.Contact("busy", OnlineStatus.Busy),
			Host.Contact("away", OnlineStatus.Away),
			Host.Contact("requested", OnlineStatus.Sociable, requested: true),
			Host.Contact("zed", OnlineStatus.Online, 5),
			Host.Contact("older", OnlineStatus.Online, 60),
			Host.Contact("jim", OnlineStatus.Online, 5),
			Host.Contact("sociable", OnlineStatus.Sociable),
			Host.Contact("unread", OnlineStatus.Offline),
		];
		// Only unread has unread messages, so it leads even though it is offline. Then comes
		// group, newest message, then name: jim before zed at 5 minutes, older after them,
		// requested after the Online ones, and nostatus with offline and before it by name. Order
		// maps each id to its position, 0 to 10.
		var (contacts, order) = ContactsPatches.Prepare(snapshot, data => data.Contact.ContactUsername == "unread" ? 1 : 0);
		string[] expected = ["unread", "sociable", "jim", "zed", "older", "requested", "away", "busy", "nostatus", "offline", "migrated"];
		Assert.Equal(expected, contacts.Select(data => data.Contact.ContactUsername));
		Assert.Equal(Enumerable.Range(0, expected.Length), contacts.Select(data => order[data.UserId]));
	}

	[Fact]
	public void MatchesSearchIgnoresCaseForUsernamesOnlyAndMatchesPrefixes()
	{
		// Usernames match by prefix ignoring case, and an empty term matches anything. Alternate
		// names match by prefix with case kept, so Ally misses al. NormalizeQuery trims and
		// lowercases.
		Assert.True(ContactsPatches.MatchesSearch("Alice", [], "al"));
		Assert.True(ContactsPatches.MatchesSearch("Alice", [], ""));
		Assert.False(ContactsPatches.MatchesSearch("Alice", [], "li"));
		Assert.True(ContactsPatches.MatchesSearch("Bob", ["ally"], "al"));
		Assert.False(ContactsPatches.MatchesSearch("Bob", ["Ally"], "al"));
		Assert.Equal("al", ContactsPatches.NormalizeQuery("  AL "));
	}

	[Fact]
	public void TakeBatchStopsAtTheEndAndRowOrderPutsLateContactsAfterTheSortedOnes()
	{
		var loading = new ContactsPatches.Loading(new ContactManager(), _ => { })
		{
			Contacts = [.. Enumerable.Range(0, 12).Select(i => Host.Contact(((char)('a' + i)).ToString(), null))],
			Order = new() { ["U-c"] = 2 },
			Position = 10,
		};
		// From position 10 of 12, a batch of 5 is cut to 10..12, and the next batch is empty at
		// 12. RowOrder gives a sorted id its position times 100; ids outside Order go after the 12
		// sorted rows, 1200 then 1300 in the order asked.
		Assert.Equal((10, 12), loading.TakeBatch(5));
		Assert.Equal((12, 12), loading.TakeBatch(5));
		Assert.Equal(200, loading.RowOrder("U-c"));
		Assert.Equal(1200, loading.RowOrder("U-x"));
		Assert.Equal(1300, loading.RowOrder("U-y"));
	}

	[Fact]
	public void TranspilersThrowOnCodeOfAnotherForm()
	{
		List<CodeInstruction> Original(string name, params Type[] parameters) =>
			PatchProcessor.GetOriginalInstructions(ContactsPatches.DialogMethod(name, parameters));

		Assert.Throws<InvalidOperationException>(() => ContactsPatches.TranspileAttach(Original("OnDispose")));
		List<CodeInstruction> attach = Original("OnAttach");
		// Turns the load of the delegate's target before the last ldftn of UpdateContactItem into
		// ldnull, so OnAttach no longer has the form TranspileAttach checks.
		attach[attach.FindLastIndex(op => op.opcode == OpCodes.Ldftn && op.operand is System.Reflection.MethodInfo { Name: "UpdateContactItem" }) - 1].opcode = OpCodes.Ldnull;
		Assert.Throws<InvalidOperationException>(() => ContactsPatches.TranspileAttach(attach));
		Assert.Throws<InvalidOperationException>(() => ContactsPatches.TranspileSort(Original("OnDispose"), ContactsPatches.DialogMethod("OnActivated")));
		Assert.Throws<InvalidOperationException>(() => ContactsPatches.TranspileSort(Original("OnActivated"), ContactsPatches.DialogMethod("OnCommonUpdate")));
		List<CodeInstruction> search = Original("SearchTextChanged", typeof(TextEditor));
		search.Find(op => op.opcode == OpCodes.Ldc_I4_1)!.opcode = OpCodes.Ldc_I4_0;
		// ToList enumerates the result, so a throw made while yielding instructions falls inside
		// Assert.Throws.
		Assert.Throws<InvalidOperationException>(() => ContactsPatches.TranspileSearch(search).ToList());
	}
}
