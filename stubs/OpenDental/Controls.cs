// Stand-in for the host program's own controls and message box (namespaces OpenDental, OpenDental.UI
// and CodeBase): plain Windows Forms controls with the members the plug-in calls.
using System;
using System.Windows.Forms;

namespace OpenDental
{
    /// <summary>The host's note box.</summary>
    public class ODtextBox : TextBox
    {
        public ODtextBox()
        {
            Multiline = true;
        }
    }
}

namespace OpenDental.UI
{
    /// <summary>The host's button.</summary>
    public class Button : System.Windows.Forms.Button
    {
    }

    /// <summary>The host's list box, whose Items can say the text shown for a row.</summary>
    public class ListBoxOD : ListBox
    {
        public new ListBoxODItems Items { get; }

        public ListBoxOD()
        {
            Items = new ListBoxODItems(this);
        }

        public class ListBoxODItems
        {
            private readonly ListBoxOD owner;

            internal ListBoxODItems(ListBoxOD owner)
            {
                this.owner = owner;
            }

            public int Count => owner.BaseItems.Count;

            public void Add(object item)
            {
                owner.BaseItems.Add(item);
            }

            public string GetTextShowingAt(int index)
            {
                return owner.GetItemText(owner.BaseItems[index]);
            }
        }

        private ObjectCollection BaseItems => base.Items;
    }
}

namespace CodeBase
{
    /// <summary>The host's message box.</summary>
    public static class ODMessageBox
    {
        /// <summary>
        /// Set only by tests: answers each box in place of a person, and sees its text. Tests must
        /// not block on a modal box.
        /// </summary>
        public static Func<string, DialogResult> Answer;

        public static DialogResult Show(string text)
        {
            return Show(text, "", MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return Show(text, caption, buttons, MessageBoxIcon.None);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (Answer != null)
            {
                return Answer(text);
            }
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
