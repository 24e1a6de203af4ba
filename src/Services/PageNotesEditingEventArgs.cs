/*
 * Event arguments that carry a settable IEditPageNotesHandler to subscribers.
 */
using System;

namespace Eureka.Services;

public class PageNotesEditingEventArgs : EventArgs
{
    public IEditPageNotesHandler AsyncHandler { get; set; }
}
