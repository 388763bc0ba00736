// Stand-in for the CC ECM client: the last-error members that its COM classes share.
namespace AppClient
{
    public abstract class ClientObject
    {
        public string LastErrorText { get; protected set; }

        protected ClientObject()
        {
            LastErrorText = string.Empty;
        }

        public void GetLastErrorText(ref string text)
        {
            text = LastErrorText;
        }
    }
}
