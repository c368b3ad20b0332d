/*
 * Narrows a rule's WHERE clause so that rows whose FilterField matches any listed name fragment
 * are excluded, with the original condition kept alongside.
 */
using VNDBUtils;

namespace VNExtConnector
{
    internal class SWApplicationFilter
    {
        public static void Apply_IncludeOnlyLicensedApplications(ExtSystemQueryRule queryRule)
        {
            string[] applicationNamesToDiscard = new [] { "update", "Microsoft Policy Platform", "runtime", "installer", "redistributable", 
                                                            "configuration manager client", "hotfix", ".net","Setup", "Adobe Refresh Manager", 
                                                            "Google Legacy Browser Support", "Microsoft Azure Information Protection","quickstart",
                                                            "audio driver","language pack","language resources","office proof",
                                                            "office server proof","office web apps proof","paquete de idioma"};

            SQLStatementBuilder whereBuilder = new SQLStatementBuilder();

            // The existing condition goes in first, so the name exclusions can only narrow its
            // result.
            whereBuilder.AndToAllWhere(queryRule.SQLQuery.Where);   //Original query where

            //Filter by applciation names
            foreach (string applicationName in applicationNamesToDiscard)
            {
                // Each entry adds its own NOT LIKE condition on FilterField, so a row matching any
                // one entry is dropped.
                whereBuilder.AddNotLikeCondition(queryRule.FilterField, applicationName, true);
            }

            queryRule.SQLQuery.Where = whereBuilder.Where;
        }
    }
}
