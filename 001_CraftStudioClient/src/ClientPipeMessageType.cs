namespace CraftStudio {
	enum ClientPipeMessageType {
		Open,		//Open new project with specified path.
		Activate,	//Ask client to focus window (if there is one).
	}
}
