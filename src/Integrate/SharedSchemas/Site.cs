/*
 * A site that the service works for, as listed in its settings file and in its discovery answer.
 */
using System.Collections.Generic;
using System.Linq;

namespace Integrate.SharedSchemas
{
    public class Site
    {
        public string SiteId { get; set; }

        public static List<Site> StringListToSiteList(List<string> siteIds)
        {
            return siteIds.Select(id => new Site { SiteId = id }).ToList();
        }
    }
}
