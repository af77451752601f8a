namespace CraftStudio.Project {
	/**
	 * Any special behaviors a tab in a specific panel may have.
	 **/
	interface IProjectTab {
		/// <summary>
		/// Hook for cleanup specific to a tab when that tab is closed.
		/// </summary>
		void OnClosed();
	}
}
