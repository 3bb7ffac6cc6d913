using System;
using System.Collections.Generic;

namespace Worldhalla.API.Settings.Controls
{
    /// <summary>
    /// A control on the settings page of a world generator. <br />
    /// Worldhalla renders <see cref="Control"/>s generically and reads their values back.
    /// </summary>
    public abstract class Control
    {
        /// <summary>
        /// Private protected, so only types in this assembly can derive; the renderer can then rely
        /// on knowing every kind of control.
        /// </summary>
        private protected Control(string label, string tooltip)
        {
            Label = label;
            Tooltip = tooltip;
        }

        /// <summary> The text shown next to the control. </summary>
        public string Label { get; }

        /// <summary>
        /// A reminder of what the control does. <br />
        /// May be null, in which case there's no tooltip.
        /// </summary>
        public string Tooltip { get; }

        /// <summary> Raised whenever the control's value changes. </summary>
        public event Action Changed;

        /// <summary>
        /// Only raised by the setters below after the stored value has actually changed, never for
        /// a no-op assignment.
        /// </summary>
        private protected void OnChanged() => Changed?.Invoke();
    }

    /// <summary> Dropdown, one of many options. </summary>
    public sealed class Select : Control
    {
        private int selected;

        public Select(string label, IReadOnlyList<string> options, int selected = 0, string? tooltip = null) : base(label, tooltip)
        {
            // An empty list would leave no valid index, so even the default selection of 0 could
            // not be checked.
            if (options.Count == 0)
                throw new ArgumentException("A select needs at least one option", nameof(options));

            Options = options;
            // Validated here too, so a bad default fails at construction instead of on first
            // render.
            this.selected = CheckIndex(selected);
        }

        /// <summary>
        /// The options to pick from, in order. <br />
        /// The selection is stored as an index into them.
        /// </summary>
        public IReadOnlyList<string> Options { get; }

        public int Selected
        {
            get => selected;
            set
            {
                // Range is checked before the equality test, so an out-of-range value throws even
                // when nothing would change.
                if (CheckIndex(value) == selected)
                    return;

                selected = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Returns the index unchanged so it can be checked and assigned in one expression.
        /// </summary>
        private int CheckIndex(int index)
        {
            if (index < 0 || index >= Options.Count)
                throw new ArgumentOutOfRangeException(nameof(index), index, $"Select has {Options.Count} options");

            return index;
        }
    }

    /// <summary> Text field for custom user input. </summary>
    public sealed class TextField : Control
    {
        private string text;

        public TextField(string label, string text = "", string? tooltip = null) : base(label, tooltip)
        {
            this.text = text;
        }

        public string Text
        {
            get => text;
            set
            {
                // Ordinal string equality; assigning the same text raises no Changed event.
                if (value == text)
                    return;

                text = value;
                OnChanged();
            }
        }
    }
}
