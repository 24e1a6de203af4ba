/*
 * Event data carrying one page number, which only the constructor sets.
 */
using System;

namespace Eureka.Models
{
    public class CurrentPageChangedEventArgs : EventArgs
    {
        public CurrentPageChangedEventArgs(int currentPage) => CurrentPage = currentPage;

        public int CurrentPage { get; private set; }
    }
}
