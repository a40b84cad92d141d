using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepisResoniteWrapper;
using FrooxEngine;
using FrooxEngine.UIX;
using HarmonyLib;
using SkyFrost.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmoothContacts.Tests;

/// <summary>The host's part: starts the plugin as the loader and engine do, and a world with a Contacts dialog.</summary>
internal sealed class Host
{
	internal const string Guid = "quanerex.SmoothContacts";
	internal readonly World World = new(new SkyFrostInterface());
	internal readonly List<Exception> Errors = [];
	internal ContactsDialog Dialog = null!;

	internal Host(int batch, int skip, params ContactData[] contacts)
	{
		if (!Harmony.HasAnyPatches(Guid))
			Start(Directory.CreateTempSubdirectory().FullName);
		ContactsPatches.BatchSize.Value = batch;
		ContactsPatches.PauseUpdates.Value = skip;
		ContactsPatches.ReportError = this.Errors.Add;
		foreach (ContactData data in contacts)
			this.World.Cloud.Contacts.SetContact(data);
	}

	internal static Plugin Start(string folder)
	{
		Directory.SetCurrentDirectory(folder);
		var plugin = new Plugin();
		plugin.Load();
		ResoniteHooks.RaiseEngineReady();
		return plugin;
	}

	/// <summary>A contact whose id is "U-" and its name, or ID; MINUTES since its last message, or none.</summary>
	internal static ContactData Contact(string name, OnlineStatus? status, int minutes = -1, bool requested = false, bool migrated = false, bool hidden = false, string? id = null) => new(
		new Contact
		{
			ContactUserId = "U-" + (id ?? name),
			ContactUsername = name,
			ContactStatus = requested ? ContactStatus.Requested : ContactStatus.Accepted,
			IsPartiallyMigrated = migrated,
			ShouldBeHidden = hidden,
			LatestMessageTime = minutes < 0 ? default : new DateTime(2026, 1, 1).AddMinutes(-minutes),
		},
		status is { } online ? new UserStatus { OnlineStatus = online } : null);

	/// <summary>alice, bob, carol, dave, erin: sorted carol (unread), bob, alice, dave, erin; and hidden hank last.</summary>
	internal static Host Five(int batch, int skip)
	{
		var host = new Host(
			batch,
			skip,
			Contact("alice", OnlineStatus.Online, 5),
			Contact("bob", OnlineStatus.Sociable),
			Contact("carol", OnlineStatus.Away),
			Contact("dave", OnlineStatus.Busy),
			Contact("erin", OnlineStatus.Offline, 1),
			Contact("hank", OnlineStatus.Offline, hidden: true));
		host.World.Cloud.Messages.SetUnreadCount("U-carol", 2);
		return host;
	}

	internal Host Open()
	{
		this.Dialog = this.World.RootSlot.AddSlot("Contacts").AttachComponent<ContactsDialog>();
		return this;
	}

	/// <summary>Updates until the background sort is taken in; that update makes the first batch too.</summary>
	internal string UpdateUntilSorted()
	{
		for (int i = 0; i < 5000 && ContactsPatches.Pending.TryGetValue(this.Dialog, out ContactsPatches.Loading? state) && state.Contacts is null; i++)
		{
			Thread.Sleep(1);
			this.World.Update();
		}
		return this.Rows();
	}

	internal string Update()
	{
		this.World.Update();
		return this.Rows();
	}

	internal void Search(string text) => this.Dialog.Slot.GetComponentInChildren<TextField>()!.TargetString = text;

	/// <summary>The rows in layout order: a hidden one in parentheses, the selected one after '>'.</summary>
	internal string Rows() => string.Join(" ", this.Dialog.Slot.GetComponentInChildren<VerticalLayout>()!.Slot.Children
		.OrderBy(slot => slot.OrderOffset)
		.Select(slot => slot.GetComponent<ContactItem>() is { } item
			? (this.Dialog.SelectedContactId == item.Contact.ContactUserId ? ">" : "")
				+ (item.Slot.ActiveSelf ? item.Username : $"({item.Username})")
			: $"[spacer {slot.GetComponent<LayoutElement>()!.PreferredHeight.Value}]"));
}
