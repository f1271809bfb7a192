// Stand-in for the outside registration (licence) service SynRegister : it always refuses, no program is ever registered.
namespace SynRegister
{
    public class SynRegister
    {
        /// <summary>
        /// Is the program registered ? Always false : nothing can register a program with this stand-in.
        /// </summary>
        public bool estEnregistre(string sGuidProgramme, bool bAfficherMessage)
        {
            return false;
        }
    }
}
