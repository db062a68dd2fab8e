using System;

namespace OverclockingMod
{
    /// <summary>
    /// Carries the mod's copyright notice on its entry class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CopyrightAttribute : Attribute
    {
        public string Text { get; }

        public CopyrightAttribute(string text)
        {
            Text = text;
        }
    }
}
