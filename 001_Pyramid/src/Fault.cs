namespace Pyramid
{
    /// <summary>
    /// Servicefel returneras som integrationsfel, alternativt undantas internt fel genom denna klass.
    /// </summary>
    internal class Fault : System.Exception
    {
        private string helpString;

        internal Fault(string message, string technicalInformation)
            : base(message)
        {
            this.helpString = technicalInformation;
        }

        internal string HelpString
        {
            get { return helpString; }
        }
    }
}
