// Stand-in for the Awesomium web engine (Awesomium.Core): only the types and members the launcher uses.
// It runs no script; see WebControl.cs for what it does instead.
namespace Awesomium.Core
{
    using System;

    public delegate void DocumentReadyEventHandler(object sender, UrlEventArgs e);
    public delegate void FrameEventHandler(object sender, FrameEventArgs e);
    public delegate void ShowCreatedWebViewEventHandler(object sender, ShowCreatedWebViewEventArgs e);
    public delegate JSValue JavascriptMethodHandler(object sender, JavascriptMethodEventArgs e);

    public class UrlEventArgs : EventArgs
    {
    }

    public class FrameEventArgs : EventArgs
    {
        public bool IsMainFrame { get; set; }
    }

    public class ShowCreatedWebViewEventArgs : EventArgs
    {
    }

    public class JavascriptMethodEventArgs : EventArgs
    {
    }

    public class JSValue
    {
        private readonly object value;

        public JSValue(object value)
        {
            this.value = value;
        }

        public static implicit operator JSValue(string value)
        {
            return new JSValue(value);
        }

        public static explicit operator JSObject(JSValue value)
        {
            return (JSObject)value.value;
        }
    }

    public class JSObject
    {
        private readonly string name;
        private readonly Action<string, Action> addButton;

        public JSObject(string name, Action<string, Action> addButton)
        {
            this.name = name;
            this.addButton = addButton;
        }

        // Stands for a method the page can call: a button captioned name.method() calls the handler.
        public void Bind(JavascriptMethodHandler handler)
        {
            addButton(name + "." + handler.Method.Name + "()", () => handler(this, new JavascriptMethodEventArgs()));
        }
    }
}
