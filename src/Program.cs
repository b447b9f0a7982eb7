/*
 * Builds the loopback print server, then blocks running it until shutdown.
 */
using PeltaZa.LPS.Core;

var app = LpsServer.Build(args);
app.Run();
