namespace Eureka.Services
{
    public static class ConnectivityOfflineAware
    {
        /// <summary>
        /// Read live from Connectivity on every access. The setter discards any assigned value.
        /// </summary>
        public static bool IsOffline { get => !(Connectivity.NetworkAccess == NetworkAccess.Internet); set { } }

        /// <summary>
        /// Raised with a null sender and empty args. Handlers read IsOffline to get the new state.
        /// </summary>
        public static event EventHandler ConnectionStatusChanged;

        static ConnectivityOfflineAware()
        {
            // Set up an event handler for ConnectivityChanged event
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
        }

        // Method to handle the ConnectivityChanged event
        private static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            IsOffline = !(Connectivity.NetworkAccess == NetworkAccess.Internet);

            // Raise the ConnectionStatusChanged event if it has subscribers
            ConnectionStatusChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
