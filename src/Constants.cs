namespace ApplicationBlock.Caching
{
	internal struct Constants
	{
		internal const double DefaultCheckCacheVersionInterval = 120000; // two minutes

		/// <summary>
		/// One day in milliseconds.
		/// </summary>
		internal const double DefaultCachedValueRetentionInterval = System.TimeSpan.TicksPerDay/System.TimeSpan.TicksPerMillisecond;

		internal const string CacheName = "ApplicationBlock.Caching";
	}
}
