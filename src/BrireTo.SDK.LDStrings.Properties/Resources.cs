namespace BrireTo.SDK.LDStrings.Properties
{
    /// <summary>
    /// Messages added to a record's notes.
    /// </summary>
    public static class Resources
    {
        public static string GIDS_ERROR_BAD_LENGTH
        {
            get { return "Error: {0} block has a bad length."; }
        }

        public static string GIDS_ERROR_BAD_HEADER
        {
            get { return "Error: expected a {0} header, found {1}."; }
        }

        public static string GIDS_ERROR_IN_SECTION
        {
            get { return "Error: bad data in the {0} section."; }
        }

        public static string GIDS_COULD_NOT_PARSE
        {
            get { return "Error: a section could not be parsed."; }
        }
    }
}
