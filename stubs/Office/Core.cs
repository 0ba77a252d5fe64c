// Stand-in for the Office command bars (Microsoft.Office.Core), not the real Office: one bar,
// the cell context menu "Cell", which starts empty; Reset empties it again. Controls are caption
// buttons only, and Execute raises a button's Click when it is enabled, as a user's click would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoControlType
    {
        msoControlButton = 1
    }

    public enum MsoButtonStyle
    {
        msoButtonCaption = 2
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class CommandBars
    {
        private readonly CommandBar _cell = new CommandBar();

        public CommandBar this[object index]
        {
            get
            {
                if (!"Cell".Equals(index))
                {
                    throw new COMException("No command bar " + index);
                }
                return _cell;
            }
        }
    }

    public class CommandBar
    {
        public CommandBarControls Controls { get; } = new CommandBarControls();

        public void Reset()
        {
            Controls.Clear();
        }
    }

    public class CommandBarControls : IEnumerable<CommandBarControl>
    {
        private readonly List<CommandBarControl> _controls = new List<CommandBarControl>();

        /// <summary>
        /// Every argument is ignored in this stub, and each call appends a new CommandBarButton at
        /// the end. Office instead builds the control that Type asks for and inserts it before the
        /// position given by Before.
        /// </summary>
        public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
        {
            var button = new CommandBarButton();
            _controls.Add(button);
            return button;
        }

        internal void Clear()
        {
            _controls.Clear();
        }

        public IEnumerator<CommandBarControl> GetEnumerator()
        {
            return _controls.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CommandBarControl
    {
    }

    public class CommandBarButton : CommandBarControl
    {
        public MsoButtonStyle Style { get; set; }
        public string Caption { get; set; }
        public bool Enabled { get; set; }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        public void Execute()
        {
            bool cancelDefault = false;
            if (Enabled)
            {
                Click?.Invoke(this, ref cancelDefault);
            }
        }
    }
}
