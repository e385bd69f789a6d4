namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Callbacks for adding/replacing character and location media.
    /// Implemented by the host so the InspirationBar can trigger upload flows (e.g. AddPictureUI).
    /// </summary>
    internal interface IInspirationMediaCallbacks
    {
        /// <summary>
        /// Characters are identified by name, and images by name within a character or location.
        /// </summary>
        void AddCharacterPicture(string characterName);
        void ReplaceCharacterPicture(string characterName, string oldImageName);
        void AddCharacterVoice(string characterName);
        /// <summary>
        /// Only one location is addressed, so location calls take no name.
        /// </summary>
        void AddLocationPicture();
        void ReplaceLocationPicture(string oldImageName);
        void RemoveCharacterImage(string characterName, string imageName);
        void RemoveLocationImage(string imageName);
    }
}
