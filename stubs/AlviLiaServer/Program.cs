// A stand-in for AlviLia's API and CaldeTor's sign-in, so GameScan can be run and tested on one
// machine. See AlviLiaStandIn for what it serves.
AlviLiaServer.AlviLiaStandIn.Create(args).Run();
