/*
 * Translates in both directions between change-log schema names and report group types.
 * GetGroupType compares the schema name against each known schema in turn and falls back to
 * Unknown. The Document schema is further split into websites and ordinary documents.
 * GetSchemaName reverses the mapping, but WebSite and Document share one schema name, so the
 * website distinction does not survive a round trip.
 */
using Oblatix.CyveTor.Shared.DocumentTracking;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;


namespace Shared.Storage.Reporting {
    public static class ReportGroupTypeMap {
        public static ReportGroupType GetGroupType(String schemaName, String groupType, String folderKey) { 
            if (schemaName == ChangeLogSchemas.Application.Type.Name)
            { 
                return ReportGroupType.Application;
            }
                        
            if (schemaName == ChangeLogSchemas.Document.Type.Name) {   
                // An explicit website group type wins; only when the group type is null does a
                // case-insensitive match on the fixed websites folder key decide.
                if (groupType == DocumentTypes.WebSite || (groupType == null && String.Equals(folderKey, "CyveTor/WebSites", StringComparison.OrdinalIgnoreCase)))
                {                   
                    return ReportGroupType.WebSite;
                }
                return ReportGroupType.Document;
            }                      
            
            if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name)
            { 
                return ReportGroupType.ComputerUsage;  
            }
                        
            if (schemaName == ChangeLogSchemas.Tag.Type.Name)
            {
                return ReportGroupType.Tag;
            }

            return ReportGroupType.Unknown;          
        }
        
        public static String GetSchemaName(ReportGroupType groupType)
        {          
            switch (groupType)
            {
                case ReportGroupType.Application:
                    return ChangeLogSchemas.Application.Type.Name;
                case ReportGroupType.Document:
                    return ChangeLogSchemas.Document.Type.Name;
                case ReportGroupType.WebSite:
                    return ChangeLogSchemas.Document.Type.Name;
                case ReportGroupType.ComputerUsage:
                    return ChangeLogSchemas.ComputerUsage.Type.Name;
                case ReportGroupType.Tag:
                    return ChangeLogSchemas.Tag.Type.Name;
                // Unknown and any other value have no schema, so callers get null.
                default:
                    return null;
            }
        }
    }
}
