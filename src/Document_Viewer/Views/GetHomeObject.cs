namespace Document_Viewer.Views
{
    /// <summary>The home page: the file list over AppSessionState.SelectedFiles.</summary>
    public static class GetHomeObject
    {
        /// <summary>A new page on every read, so it always shows the files added so far.</summary>
        public static ViewerPage HomeViewObject => new ViewerPage(null);
    }
}
