// Stand-in for BoneLib's BoneMenu, not the real menu: pages hold their elements in order, and the
// host plays the player's presses through the "host control" members; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        private readonly List<Element> _elements = new List<Element>();

        internal Page(string name, Color color, int maxElements, Page parent)
        {
            Name = name;
            Color = color;
            MaxElements = maxElements;
            Parent = parent;
        }

        // BoneMenu's top page, there from the start of the game.
        public static Page Root { get; internal set; } = NewRoot();

        public string Name { get; set; }

        public Color Color { get; set; }

        public int MaxElements { get; }

        public Page Parent { get; }

        public Texture2D Logo { get; set; }

        // Host control: the page's elements in the order they were added.
        public IReadOnlyList<Element> Elements => _elements;

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements, this);
            if (createLink) _elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback)
        {
            return Add(new IntElement(name, color, startingValue, increment, minValue, maxValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startingValue, callback));
        }

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
        {
            return Add(new EnumElement(name, color, startingValue, callback));
        }

        internal static Page NewRoot() => new Page("BoneMenu", Color.white, 0, null);

        private T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; } = Page.Root;

        // Host control: the dialog waiting for a yes or no, or null.
        public static Dialog PendingDialog { get; private set; }

        public static void DisplayDialog(string title, string message, Texture2D icon = null, Action confirm = null, Action deny = null)
        {
            PendingDialog = new Dialog(title, message, icon, confirm, deny);
            Console.WriteLine("[Dialog] " + title + ": " + message + " (yes/no)");
        }

        // Host control: the player opens a page.
        public static void OpenPage(Page page)
        {
            CurrentPage = page ?? throw new ArgumentNullException(nameof(page));
        }

        // Host control: the player goes back to the parent page (the root stays put).
        public static void GoBack()
        {
            if (CurrentPage?.Parent != null) CurrentPage = CurrentPage.Parent;
        }

        // Host control: the player answers the pending dialog; its confirm or deny action runs.
        public static void AnswerDialog(bool yes)
        {
            var dialog = PendingDialog;
            if (dialog == null) return;
            PendingDialog = null;
            (yes ? dialog.Confirm : dialog.Deny)?.Invoke();
        }

        // Host control: an empty menu at a new root page, for a fresh start in tests.
        public static void Reset()
        {
            Page.Root = Page.NewRoot();
            CurrentPage = Page.Root;
            PendingDialog = null;
        }
    }

    // Host control: a dialog shown by DisplayDialog, kept until the player answers it.
    public sealed class Dialog
    {
        internal Dialog(string title, string message, Texture2D icon, Action confirm, Action deny)
        {
            Title = title;
            Message = message;
            Icon = icon;
            Confirm = confirm;
            Deny = deny;
        }

        public string Title { get; }

        public string Message { get; }

        public Texture2D Icon { get; }

        public Action Confirm { get; }

        public Action Deny { get; }
    }

    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }

        public Color ElementColor { get; set; }

        // Host control: the tooltip text SetTooltip gave.
        public string Tooltip { get; private set; }

        public void SetTooltip(string tooltip)
        {
            Tooltip = tooltip;
        }
    }

    // The element CreatePage adds to the parent page, leading to the new page.
    public class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color)
        {
            LinkedPage = page;
        }

        public Page LinkedPage { get; }

        // Host control: the player presses the link and the page opens.
        public void Press() => Menu.OpenPage(LinkedPage);
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            _callback = callback;
        }

        // Host control: the player presses the element.
        public void Press() => _callback?.Invoke();
    }

    // Setting Value from code only changes what is shown; the callback runs on the player's presses.
    public class IntElement : Element
    {
        private readonly Action<int> _callback;

        internal IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            Min = min;
            Max = max;
            _callback = callback;
        }

        public int Value { get; set; }

        public int Increment { get; }

        public int Min { get; }

        public int Max { get; }

        // Host control: the player presses the increase arrow.
        public void Increase() => Choose(Value + Increment);

        // Host control: the player presses the decrease arrow.
        public void Decrease() => Choose(Value - Increment);

        // Host control: the player sets a value, kept within Min and Max.
        public void Choose(int value)
        {
            Value = Math.Clamp(value, Min, Max);
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            Min = min;
            Max = max;
            _callback = callback;
        }

        public float Value { get; set; }

        public float Increment { get; }

        public float Min { get; }

        public float Max { get; }

        // Host control: the player presses the increase arrow.
        public void Increase() => Choose(Value + Increment);

        // Host control: the player presses the decrease arrow.
        public void Decrease() => Choose(Value - Increment);

        // Host control: the player sets a value, kept within Min and Max.
        public void Choose(float value)
        {
            Value = Math.Clamp(value, Min, Max);
            _callback?.Invoke(Value);
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; set; }

        // Host control: the player switches the element on or off.
        public void Choose(bool value)
        {
            Value = value;
            _callback?.Invoke(Value);
        }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        private Enum _value;

        // The 1-based position of Value among its enum's values, which is also the 0-based
        // position Next moves to. RealViewMenu writes it by reflection before setting Value.
        private int _index;

        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public Enum Value
        {
            get => _value;
            set
            {
                _value = value;
                _index = value == null ? 0 : Array.IndexOf(Enum.GetValues(value.GetType()), value) + 1;
            }
        }

        // Host control: the player presses the next arrow; after the last value comes the first.
        public void Next()
        {
            var values = Enum.GetValues(_value.GetType());
            Choose((Enum)values.GetValue(_index % values.Length));
        }

        // Host control: the player presses the previous arrow; before the first value comes the last.
        public void Previous()
        {
            var values = Enum.GetValues(_value.GetType());
            Choose((Enum)values.GetValue((_index - 2 + 2 * values.Length) % values.Length));
        }

        // Host control: the player picks a value.
        public void Choose(Enum value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            _callback?.Invoke(Value);
        }

        // Host control: the player picks a value by its name (case ignored).
        public void Choose(string name)
        {
            Choose((Enum)Enum.Parse(_value.GetType(), name, true));
        }
    }
}
