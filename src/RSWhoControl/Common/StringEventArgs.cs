/*
 * Event data for the tree's notifications: one string carries a selected node's path, and a list
 * carries every checked path in tree order.
 */
using System;
using System.Collections.Generic;

namespace RSWhoControl.Common
{
    public class StringEventArgs : EventArgs
    {
        public StringEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class StringListEventArgs : EventArgs
    {
        public StringListEventArgs(List<string> messageList)
        {
            MessageList = messageList;
        }

        public List<string> MessageList { get; private set; }
    }
}
