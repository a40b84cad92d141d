// Stand-in for the engine's UI components that the Contacts dialog builds. Not the real engine: nothing is drawn.
using System;

namespace FrooxEngine.UIX;

public sealed class UIBuilder(Slot root)
{
	public Slot Root { get; } = root;
}

/// <summary>Lays out its slot's children by OrderOffset, Spacing apart.</summary>
public sealed class VerticalLayout : Component
{
	public readonly Sync<float> Spacing = new();
}

public sealed class LayoutElement : Component
{
	public readonly Sync<float> MinHeight = new();
	public readonly Sync<float> PreferredHeight = new();
}

public sealed class RectTransform : Component;

/// <summary>A text field; setting its text runs TextChanged, as typing would.</summary>
public sealed class TextField : Component
{
	private readonly TextEditor editor = new();

	public event Action<TextEditor>? TextChanged;

	public string TargetString
	{
		get;
		set
		{
			field = value;
			this.TextChanged?.Invoke(this.editor);
		}
	} = "";
}
