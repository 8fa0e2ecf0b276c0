global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using Xunit;

// The pipeline's Report keeps one static file map and the UI's UIManager is a process-wide singleton:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
