namespace WelneVia
{
    /// <summary>
    /// The account status that the portal names in its "status" text.
    /// </summary>
    public enum LoginStatus
    {
        user_not_created,
        userexists_ok
    }
}
