// The stand-ins keep static state (engine, terms, caches), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
