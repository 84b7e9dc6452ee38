// The pipeline tests share one database and set process-wide state (ASPNETCORE_URLS, the console).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
