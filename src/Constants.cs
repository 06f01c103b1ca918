namespace ApplicationBlock.Caching
{
	internal struct Constants
	{
		internal const double DefaultCheckCacheVersionInterval = 120000;

		/// <summary>
		/// Ticks per day divided by 10,000 ticks per millisecond gives 86,400,000 ms, one day.
		/// </summary>
		internal const double DefaultCachedValueRetentionInterval = System.TimeSpan.TicksPerDay/10000;

		internal const string CacheName = "ApplicationBlock.Caching";
	}
}
