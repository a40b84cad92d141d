// Stand-in for the game engine's core: a world of slots and components with its update loop, and its
// awaitables, only as far as the Contacts dialog needs them. Not the real engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SkyFrost.Base;

namespace FrooxEngine;

public sealed class World
{
	internal static readonly AsyncLocal<World?> Current = new();
	private readonly ConcurrentQueue<Action> posted = new();

	public World(SkyFrostInterface cloud)
	{
		this.Cloud = cloud;
		this.RootSlot = new Slot(this, null, "Root");
	}

	public SkyFrostInterface Cloud { get; }

	public Slot RootSlot { get; }

	internal void Post(Action continuation) => this.posted.Enqueue(continuation);

	/// <summary>Runs what `await default(ToWorld)` posted, then each active component's OnCommonUpdate.</summary>
	public void Update()
	{
		while (this.posted.TryDequeue(out Action? continuation))
			continuation();
		foreach (Component component in this.RootSlot.ActiveComponents().ToList())
			if (!component.IsRemoved)
				component.OnCommonUpdate();
	}
}

public sealed class Slot(World world, Slot? parent, string name)
{
	private readonly List<Component> components = [];
	private bool activeSelf = true;

	public World World { get; } = world;

	public Slot? Parent { get; } = parent;

	public string Name { get; set; } = name;

	public List<Slot> Children { get; } = [];

	public long OrderOffset { get; set; }

	public bool IsRemoved { get; private set; }

	public bool IsActive => this.activeSelf && (this.Parent?.IsActive ?? true);

	public bool ActiveSelf
	{
		get => this.activeSelf;
		set
		{
			bool activated = value && !this.activeSelf;
			this.activeSelf = value;
			if (activated)
				foreach (Component component in this.components.ToList())
					component.OnActivated();
		}
	}

	public Slot AddSlot(string name)
	{
		var slot = new Slot(this.World, this, name);
		this.Children.Add(slot);
		return slot;
	}

	public void Destroy()
	{
		this.IsRemoved = true;
		foreach (Slot child in this.Children.ToList())
			child.Destroy();
		foreach (Component component in this.components)
			component.Dispose();
		this.Parent?.Children.Remove(this);
	}

	public T AttachComponent<T>() where T : Component, new()
	{
		var component = new T { Slot = this };
		this.components.Add(component);
		component.OnAttach();
		return component;
	}

	public T? GetComponent<T>() where T : Component => this.components.OfType<T>().FirstOrDefault();

	public T? GetComponentInChildren<T>() where T : Component =>
		this.GetComponent<T>() ?? this.Children.Select(child => child.GetComponentInChildren<T>()).FirstOrDefault(found => found is not null);

	internal IEnumerable<Component> ActiveComponents() =>
		this.activeSelf ? this.components.Concat(this.Children.SelectMany(child => child.ActiveComponents())) : [];
}

public abstract class Component
{
	public Slot Slot { get; internal init; } = null!;

	public bool IsDestroyed { get; private set; }

	public bool IsDisposed { get; private set; }

	public bool IsRemoved => this.IsDestroyed;

	public SkyFrostInterface Cloud => this.Slot.World.Cloud;

	public Task StartTask(Func<Task> task)
	{
		return Run();

		async Task Run()
		{
			// Flows into the task's continuations, so that ToWorld finds its way back to this world.
			World.Current.Value = this.Slot.World;
			await task();
		}
	}

	internal void Dispose()
	{
		this.IsDestroyed = true;
		this.OnDispose();
		this.IsDisposed = true;
	}

	protected internal virtual void OnAttach()
	{
	}

	protected internal virtual void OnCommonUpdate()
	{
	}

	protected internal virtual void OnActivated()
	{
	}

	protected internal virtual void OnDispose()
	{
	}
}

/// <summary>`await default(ToBackground)` goes on in the thread pool.</summary>
public readonly struct ToBackground : INotifyCompletion
{
	public bool IsCompleted => false;

	public ToBackground GetAwaiter() => this;

	public void GetResult()
	{
	}

	public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());
}

/// <summary>`await default(ToWorld)` goes on in the next update of the world that started the task.</summary>
public readonly struct ToWorld : INotifyCompletion
{
	public bool IsCompleted => false;

	public ToWorld GetAwaiter() => this;

	public void GetResult()
	{
	}

	public void OnCompleted(Action continuation) => World.Current.Value!.Post(continuation);
}

public sealed class Sync<T>
{
	public T Value { get; set; } = default!;
}

public sealed class SyncRef<T> where T : class
{
	public T Target { get; set; } = null!;
}

public sealed class TextEditor;
