using Example;

GameHost.LoadPlugin();
