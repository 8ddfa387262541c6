/*
 * An internal class with only an empty constructor; it holds no state.
 */
namespace Reporting.Core
{
    internal class RenreBexSession
    {
        public RenreBexSession()
        {
        }
    }
}
