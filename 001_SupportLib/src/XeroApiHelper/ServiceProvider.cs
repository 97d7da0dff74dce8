/*
 * Defines an empty class with only a parameterless constructor.
 */
using System.Web;
using System.Web.Configuration;

namespace SupportLib.XeroApiHelper
{
    public class ServiceProvider
    {
        public ServiceProvider()
        {
        }
    }
}
