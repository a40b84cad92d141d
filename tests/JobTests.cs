/*
 * Tests how the plugin builds Contacts rows a batch at a time through Host: each test opens a
 * dialog over some contacts, runs world updates one by one and compares Host.Rows after each.
 * Host's two numbers set ContactsPatches.BatchSize and PauseUpdates, and some tests change them
 * midway. A spacer stands for rows not yet made and grows by 36 per row: 32, 68, 104 and 140 for
 * one to four.
 */
using FrooxEngine;
using SkyFrost.Base;
using Xunit;

namespace SmoothContacts.Tests;

public class JobTests
{
	[Fact]
	public void OpeningMakesSortedBatchesUpdatesApartWithASpacerAndHidesRowsNotMatchingASearch()
	{
		Host host = Host.Five(2, 1).Open();
		Assert.Equal("carol bob [spacer 104]", host.UpdateUntilSorted());
		// With PauseUpdates at 1, one update passes between batches with no new rows.
		Assert.Equal("carol bob [spacer 104]", host.Update());
		Assert.Equal("carol bob alice dave [spacer 32]", host.Update());
		host.Search("x");
		// Erin's row is made hidden under the search and loading ends, which removes the spacer
		// and the Pending entry; hidden hank never gets a row.
		Assert.Equal("(carol) (bob) (alice) (dave) (erin)", host.Update());
		Assert.False(ContactsPatches.Pending.TryGetValue(host.Dialog, out _));
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void AContactChangedOrAddedWhileLoadingIsMadeWithItsNewestDataAfterTheSortedRowsThenSorted()
	{
		var host = new Host(1, 0, Host.Contact("alice", OnlineStatus.Online, 5), Host.Contact("bob", OnlineStatus.Online, 10));
		Assert.Equal("alice [spacer 32]", host.Open().UpdateUntilSorted());
		host.World.Cloud.Contacts.SetContact(Host.Contact("bobby", OnlineStatus.Online, 10, id: "bob"));
		host.World.Cloud.Contacts.SetContact(Host.Contact("fred", OnlineStatus.Sociable));
		Assert.Equal("alice [spacer 32]", host.Rows());
		// Rows change only on an update: the changed bob is made with its newest name, bobby, then
		// fred, and then the rows are sorted again with Sociable fred first.
		Assert.Equal("alice bobby", host.Update());
		Assert.Equal("alice bobby fred", host.Update());
		Assert.Equal("fred alice bobby", host.Update());
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void SelectingWaitsForTheSortedListAndAnActiveDialogThenMakesThatRowAtOnce()
	{
		Host host = Host.Five(2, 0).Open();
		host.Dialog.OpenContactPage("U-erin");
		Assert.Null(host.Dialog.SelectedContactId);
		// A selection asked for before sorting is held until the sort, and then its row is made at
		// once, out of batch order; the spacer stands for alice and dave.
		Assert.Equal("carol bob >erin [spacer 68]", host.UpdateUntilSorted());
		host.Dialog.Slot.ActiveSelf = false;
		host.Dialog.SelectedContactId = "U-dave";
		// While the dialog is inactive the selection is held back and no rows are made.
		Assert.Equal("U-erin", host.Dialog.SelectedContactId);
		Assert.Equal("carol bob >erin [spacer 68]", host.Update());
		host.Dialog.Slot.ActiveSelf = true;
		Assert.Equal("carol bob alice >dave erin", host.Update());
		Assert.Empty(host.Errors);
	}

	[Fact]
	public void ClearingTheSearchRestoresTopRowsInBatchesUntilANewSearch()
	{
		Host host = Host.Five(5, 0).Open();
		Assert.Equal("carol bob alice dave erin", host.UpdateUntilSorted());
		host.Search("x");
		ContactsPatches.BatchSize.Value = 2;
		ContactsPatches.PauseUpdates.Value = 1;
		host.Search("");
		Assert.Equal("(carol) (bob) (alice) (dave) (erin)", host.Rows());
		Assert.Equal("carol bob (alice) (dave) (erin)", host.Update());
		Assert.Equal("carol bob (alice) (dave) (erin)", host.Update());
		host.Search("D");
		Assert.Equal("(carol) (bob) (alice) dave (erin)", host.Update());
		Assert.Equal("(carol) (bob) (alice) dave (erin)", host.Update());
	}

	[Fact]
	public void SettingsChangedAtRunTimeApplyToTheNextBatchAndShortenAWait()
	{
		Host host = Host.Five(1, 3).Open();
		Assert.Equal("carol [spacer 140]", host.UpdateUntilSorted());
		Assert.Equal("carol [spacer 140]", host.Update());
		ContactsPatches.PauseUpdates.Value = 0;
		Assert.Equal("carol bob [spacer 104]", host.Update());
		ContactsPatches.BatchSize.Value = 0;
		// A batch size of 0 still makes one row.
		Assert.Equal("carol bob alice [spacer 68]", host.Update());
		ContactsPatches.BatchSize.Value = 2;
		Assert.Equal("carol bob alice dave erin", host.Update());
	}

	[Fact]
	public void ClosingWhileLoadingStopsLoadingWithoutAnError()
	{
		Host host = Host.Five(1, 0).Open();
		host.UpdateUntilSorted();
		host.Dialog.Slot.Destroy();
		host.World.Update();
		Assert.False(ContactsPatches.Pending.TryGetValue(host.Dialog, out _));
		Assert.Single(ContactsPatches.Items(host.Dialog));
		Assert.Empty(host.Errors);
	}
}
