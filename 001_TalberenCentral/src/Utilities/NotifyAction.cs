/*
 * Handler signature for notification actions, taking a sender and NotifyActionEventArgs.
 */
using System;

namespace Talberen.Central.Utilities
{
    public delegate void NotifyAction(Object sender, NotifyActionEventArgs e);
}
