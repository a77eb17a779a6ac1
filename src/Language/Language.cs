#region Using

using System.Resources;

#endregion

namespace X360Lib.Language
{
    /// <summary>
    /// Gives the library's messages from its string resource.
    /// </summary>
    public static class Language
    {
        #region Variables

        internal static readonly ResourceManager resourceManager = new ResourceManager(typeof(Language));

        #endregion

        #region Functions

        public static string GetString(string Name)
        {
            return resourceManager.GetString(Name);
        }

        #endregion
    }
}
