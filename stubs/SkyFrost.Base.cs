// Stand-in for the engine's cloud client: the contacts and unread messages that the host sets and the
// Contacts dialog shows. Not the real service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SkyFrost.Base;

public enum ContactStatus
{
	Accepted,
	Requested,
}

public enum OnlineStatus
{
	Offline,
	Away,
	Busy,
	Online,
	Sociable,
}

public sealed class Contact
{
	public string ContactUserId { get; init; } = "";

	public string ContactUsername { get; init; } = "";

	public ContactStatus ContactStatus { get; init; }

	public bool IsPartiallyMigrated { get; init; }

	public DateTime LatestMessageTime { get; init; }

	public bool ShouldBeHidden { get; init; }

	public List<string> AlternateUsernames { get; init; } = [];
}

public sealed class UserStatus
{
	public OnlineStatus OnlineStatus { get; init; }
}

public sealed class ContactData(Contact contact, UserStatus? status)
{
	public string UserId => this.Contact.ContactUserId;

	public Contact Contact { get; } = contact;

	public UserStatus? CurrentStatus { get; } = status;
}

public sealed class ContactManager
{
	private readonly ConcurrentDictionary<string, ContactData> contacts = new();

	public event Action<ContactData>? ContactUpdated;

	public void ForeachContactData(Action<ContactData> action)
	{
		foreach (ContactData data in this.contacts.Values)
			action(data);
	}

	public Contact? GetContact(string userId) => this.contacts.TryGetValue(userId, out ContactData? data) ? data.Contact : null;

	/// <summary>Adds or replaces a contact, as the cloud does when it changes.</summary>
	public void SetContact(ContactData data)
	{
		this.contacts[data.UserId] = data;
		this.ContactUpdated?.Invoke(data);
	}
}

public sealed class UserMessages
{
	public int UnreadCount { get; set; }
}

public sealed class MessageManager
{
	private readonly ConcurrentDictionary<string, UserMessages> messages = new();

	public UserMessages? GetUserMessages(string userId) => this.messages.TryGetValue(userId, out UserMessages? found) ? found : null;

	public void SetUnreadCount(string userId, int count) => this.messages.GetOrAdd(userId, _ => new()).UnreadCount = count;
}

public sealed class SkyFrostInterface
{
	public ContactManager Contacts { get; } = new();

	public MessageManager Messages { get; } = new();
}
