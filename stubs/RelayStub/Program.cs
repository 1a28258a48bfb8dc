// Stand-in for the relay server and the computers behind it; see Relay.cs.
RelayStub.Relay.Build(args).Run();
