/*
 * Carries one settable IAnnotationListHandler to the subscribers of an event.
 */
using System;

namespace Eureka.Services
{
    public class ViewingAnnotationListEventArgs : EventArgs
    {
        public IAnnotationListHandler AsyncHandler { get; set; }
    }
}
