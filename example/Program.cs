// The host's part: it loads the plug-in as the loader does and plays a short round. Filled in by
// the next issues.
System.Console.WriteLine("VesperMod example");
