namespace CraftStudio {
	/// <summary>
	/// Messages a second instance sends through the pipe. CraftStudioClient.HandlePipeMessage
	/// handles them.
	/// </summary>
	enum ClientPipeMessageType {
		OpenURI,	//Open new project with specified path.
		BringToFront,	//Ask client to focus window (if there is one).
	}
}
