// The host's part: loads the plugin as the mod loader would, raises the engine's ready event, then drives the
// engine stand-in (stubs/) from commands typed one a line (README.md lists them).
using System;
using System.Linq;
using System.Threading;
using BepisResoniteWrapper;
using FrooxEngine;
using FrooxEngine.UIX;
using SkyFrost.Base;
using SmoothContacts;

var plugin = new Plugin();
plugin.Load();
var world = new World(new SkyFrostInterface());
ResoniteHooks.RaiseEngineReady();
ContactsDialog? dialog = null;
int updates = 0;
// Runs until input ends and ReadLine gives null. Empty pieces are dropped, so several spaces count
// as one.
while (Console.ReadLine() is { } line)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	try
	{
		switch (words)
		{
			// Words after the status go on as rest: rest[0] is the unread count, rest[1] the
			// minutes since the last message, and any others are alternate names. For example,
			// 'contact U-a alice Online 2 5 al' gives 2 unread, a message 5 minutes ago and the
			// alternate name al.
			case ["contact", string id, string name, string status, .. string[] rest]:
				AddContact(id, name, status, rest);
				break;
			case ["open"]:
				dialog = world.RootSlot.AddSlot("Contacts").AttachComponent<ContactsDialog>();
				break;
			// 'update N' runs N world updates about a frame (16 ms) apart and prints the numbered
			// rows after each. An N of zero or less runs none, and a word that isn't a number
			// throws FormatException, which is reported below.
			case ["update"] or ["update", _]:
				for (int left = words.Length > 1 ? int.Parse(words[1]) : 1; left > 0; left--)
				{
					Thread.Sleep(16);
					world.Update();
					Console.WriteLine($"{++updates}: {Rows()}");
				}
				break;
			case ["search", ..] when dialog is not null:
				dialog.Slot.GetComponentInChildren<TextField>()!.TargetString = string.Join(' ', words.Skip(1));
				break;
			case ["select", string id] when dialog is not null:
				dialog.OpenContactPage(id);
				break;
			// The last word is the value, and all the words before it, joined by spaces, form the
			// key. An unknown key makes First throw InvalidOperationException, which is caught
			// below.
			case ["set", .. string[] key, string value] when key.Length > 0:
				plugin.Config.Entries.First(entry => entry.Key == string.Join(' ', key)).SerializedValue = value;
				break;
			case ["close"] when dialog is not null:
				dialog.Slot.Destroy();
				dialog = null;
				break;
			default:
				throw new FormatException("not a command, or no dialog is open");
		}
	}
	catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidOperationException)
	{
		// Only these four exception types are reported before the loop goes on; any other
		// exception ends the program.
		Console.WriteLine($"Can't read \"{line}\": {e.Message}");
	}
}

void AddContact(string id, string name, string status, string[] rest)
{
	// Enum.TryParse takes an OnlineStatus name case-sensitively, or any number. The three other
	// words give a contact with no online status.
	bool online = Enum.TryParse(status, out OnlineStatus onlineStatus);
	if (!online && status is not ("Requested" or "Migrated" or "Hidden"))
		throw new FormatException($"unknown status {status}");
	var contact = new Contact
	{
		ContactUserId = id,
		ContactUsername = name,
		ContactStatus = status == "Requested" ? ContactStatus.Requested : ContactStatus.Accepted,
		IsPartiallyMigrated = status == "Migrated",
		ShouldBeHidden = status == "Hidden",
		LatestMessageTime = rest.Length > 1 ? DateTime.UtcNow.AddMinutes(-int.Parse(rest[1])) : default,
		AlternateUsernames = [.. rest.Skip(2)],
	};
	// The unread count is set before SetContact raises ContactUpdated, so a handler of that event
	// already sees it.
	world.Cloud.Messages.SetUnreadCount(id, rest.Length > 0 ? int.Parse(rest[0]) : 0);
	world.Cloud.Contacts.SetContact(new ContactData(contact, online ? new UserStatus { OnlineStatus = onlineStatus } : null));
}

string Rows() => dialog is null ? "" : string.Join(' ', dialog.Slot.GetComponentInChildren<VerticalLayout>()!.Slot.Children
	.OrderBy(slot => slot.OrderOffset)
	.Select(slot => slot.GetComponent<ContactItem>() is { } item
		? (item.Slot.ActiveSelf, dialog.SelectedContactId == item.Contact.ContactUserId) switch
		{
			(false, _) => $"({item.Username})",
			(true, true) => $">{item.Username}",
			_ => item.Username,
		}
		: $"[spacer {slot.GetComponent<LayoutElement>()!.PreferredHeight.Value}]"));
