// Stand-in for the engine's Contacts dialog and its rows: the original methods that the plugin patches, in
// the form its transpilers expect, sorting, filtering and selecting in the plain way. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FrooxEngine.UIX;
using SkyFrost.Base;

namespace FrooxEngine;

public sealed class ContactItem : Component
{
	internal ContactData Data { get; private set; } = null!;

	public Contact Contact => this.Data.Contact;

	public string Username => this.Contact.ContactUsername;

	public IEnumerable<string> AlternateNames => this.Contact.AlternateUsernames;

	internal void Update(ContactData data) => this.Data = data;
}

public sealed class ContactsDialog : Component
{
	private readonly Dictionary<string, ContactItem> _contactItems = [];
	private readonly List<ContactItem> _searchResultItems = [];
	private readonly SyncRef<TextField> _searchBar = new();
	private UIBuilder listUi = null!;
	private bool sortList;

	public string? SelectedContactId { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

	protected internal override void OnAttach()
	{
		this._searchBar.Target = this.Slot.AddSlot("Search").AttachComponent<TextField>();
		this._searchBar.Target.TextChanged += this.SearchTextChanged;
		this.listUi = new UIBuilder(this.Slot.AddSlot("List"));
		this.listUi.Root.AttachComponent<VerticalLayout>().Spacing.Value = 4;
		this.Cloud.Contacts.ContactUpdated += this.UpdateContactItem;
		this.Cloud.Contacts.ForeachContactData(this.UpdateContactItem);
	}

	private void UpdateContactItem(ContactData data)
	{
		if (data.Contact.ShouldBeHidden)
			return;
		if (!this._contactItems.TryGetValue(data.UserId, out ContactItem? item))
		{
			item = this.listUi.Root.AddSlot(data.Contact.ContactUsername).AttachComponent<ContactItem>();
			this._contactItems.Add(data.UserId, item);
		}
		item.Update(data);
		this.sortList = true;
	}

	protected internal override void OnCommonUpdate()
	{
		if (this.sortList)
		{
			this.sortList = false;
			MessageManager messages = this.Cloud.Messages;
			long order = 0;
			foreach (ContactItem item in this._contactItems.Values.OrderBy(item => (
				messages.GetUserMessages(item.Contact.ContactUserId)?.UnreadCount > 0 ? 0 : 1,
				Group(item.Contact, item.Data.CurrentStatus?.OnlineStatus ?? default),
				-item.Contact.LatestMessageTime.Ticks,
				item.Username)))
				item.Slot.OrderOffset = order++;
		}
	}

	private static int Group(Contact contact, OnlineStatus status) =>
		contact.IsPartiallyMigrated ? 10
		: contact.ContactStatus == ContactStatus.Requested ? 2
		: status switch
		{
			OnlineStatus.Sociable => 0,
			OnlineStatus.Online => 1,
			OnlineStatus.Away => 3,
			OnlineStatus.Busy => 4,
			_ => 5,
		};

	protected internal override void OnActivated() => this.sortList = true;

	private void SearchTextChanged(TextEditor editor)
	{
		string term = this._searchBar.Target.TargetString.Trim().ToLower();
		if (term.Length == 0)
		{
			foreach (ContactItem item in this._contactItems.Values)
				item.Slot.ActiveSelf = true;
			return;
		}
		foreach (ContactItem item in this._contactItems.Values)
			item.Slot.ActiveSelf = item.Username.StartsWith(term, StringComparison.InvariantCultureIgnoreCase)
				|| item.AlternateNames.Any(name => name.StartsWith(term, StringComparison.InvariantCulture));
	}

	public void OpenContactPage(string userId)
	{
		if (this._contactItems.ContainsKey(userId) || this._searchResultItems.Any(item => item.Contact.ContactUserId == userId))
			this.SelectedContactId = userId;
	}

	protected internal override void OnDispose() => this.Cloud.Contacts.ContactUpdated -= this.UpdateContactItem;
}
