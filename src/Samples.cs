/*
 * Sample calls of the service API for the /TEST and /DISPLAYCONFIG modes. TestSamples prints the
 * access events of the last days, their count and the counts per user and per configured folder;
 * TestConfiguration prints the displayed options and the configured paths, servers and cloud
 * providers. Neither waits for a key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ObtaTia.FileAuditAPI;
using ObtaTia.FileAuditAPI.DocumentConfigurations;

namespace FileAuditCmd
{
    static class Samples
    {
        public static void TestSamples(IFileAudit fileAudit)
        {
            AccessEventFilter filter = new AccessEventFilter
            {
                FromDaysFromToday = 7,
                AccessStatus = ObtaTia.FileAuditAPI.MonitorRules.AccessStatus.SucceedOrFail,
                AccessTypes = ObtaTia.FileAuditAPI.MonitorRules.AccessTypeFilter.All,
            };

            bool isTruncated;
            AccessEvent[] accesses = fileAudit.GetAccessEvents(filter, out isTruncated);
            Console.WriteLine("Access events since {0} days: {1} (limit {2}reached)", filter.FromDaysFromToday, fileAudit.GetEventCount(filter), isTruncated ? string.Empty : "not ");
            foreach (AccessEvent access in accesses)
            {
                Console.WriteLine("{0} {1} {2} {3}", access.EventTime, access.UserAccount, access.AccessType, access.FileName);
            }
            Console.WriteLine("Different users since {0} days: {1}", filter.FromDaysFromToday, fileAudit.GetValuesCount(filter, "UserAccount"));

            // The same filter, scoped to each configured folder in turn.
            foreach (ConfiguredPath configured in fileAudit.OnPremisePaths)
            {
                filter.PathFilters = new List<AuditedPath> { configured };
                Console.WriteLine("Events since {0} days in {1}: {2}", filter.FromDaysFromToday, configured.EffectivePath, fileAudit.GetEventCount(filter));
            }
        }

        public static void TestConfiguration(IFileAudit fileAudit)
        {
            // Only the options that carry a display setting are printed, so the AD password is not.
            OptionsConfig options = fileAudit.Options;
            Console.WriteLine("Options");
            foreach (PropertyInfo item in typeof(OptionsConfig).GetProperties())
            {
                if (item.IsDefined(typeof(DisplaySettingAttribute), false))
                    Console.WriteLine("{0}: {1}", item.Name, options.GetPropertyValue(item.Name));
            }

            Console.WriteLine("{0}Configured paths", Environment.NewLine);
            foreach (ConfiguredPath configured in fileAudit.OnPremisePaths)
            {
                Console.WriteLine("{0} {1} '{2}' UNC Path: {3} Admin Path: {4} Audit: {5}", configured.ServerName, configured.PathType, configured.LocalPath, configured.EffectivePath, configured.AdminPath, configured.NtfsAudit);
            }

            Console.WriteLine("{0}Configured servers", Environment.NewLine);
            foreach (ConfiguredServer server in fileAudit.OnPremiseServers)
            {
                Console.WriteLine("{0} ({1}) Monitored = {2} Audit Enabled = {3} Audit Manually Configured = {4}", server.NetBIOSName, server.NetAddress, server.IsScheduled, server.ObjectAuditEnabled, server.ManuallyConfigured);
            }

            Console.WriteLine("{0}Cloud providers", Environment.NewLine);
            foreach (CloudProvider provider in fileAudit.CloudProviders)
            {
                Console.WriteLine(provider.NetBIOSName);
            }
        }
    }
}
