/*
 * Looks up a stored trace record for an installed program in a leftovers database under the
 * machine-wide application data folder, and turns it into leftover items for either the file
 * system or the registry. Both public methods share one lookup. It narrows the records stored for
 * the cleaned program name by exact version string, then by nearest parsed version, then by target
 * platform. The chosen record goes to a file-and-folder parser or a registry parser. Its items are
 * validated, expanded with child items in some cases, and tagged with the program that owns them.
 */
using Alvario.Common.Uninstall.Data;
using Alvario.Common.Uninstall.Parser;
using Alvario.Data.LeftoversData;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static Alvario.SUC.A;
using static Alvario.SUC.A.ce184c0457aa6066436297f70c2a8e3ca;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    /// <summary>
    /// Holds one database unit of work for its whole life; it is released only through Dispose.
    /// </summary>
    public class TraceApplicationsLeftoversManager : IDisposable
    {
        #region Constructors
        /// <summary>
        /// Builds the database folder path under the common application data folder and opens the
        /// unit of work there once, for all later lookups.
        /// </summary>
        public TraceApplicationsLeftoversManager()
        {
            string folderDataBases = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                cc66d88d31806e4b79aee7f101e3721bb(4861) /*Data Bases*/);
            unitOfWorkLeftovers = new UnitOfWorkLeftovers(folderDataBases, true);
        }
        #endregion

        /// <summary>
        /// Shared by every lookup made through this instance and disposed in Dispose(bool).
        /// </summary>
        private readonly UnitOfWorkLeftovers unitOfWorkLeftovers;

        #region Methods
        /// <summary>
        /// When no record is found, or the lookup throws, the result comes back empty and
        /// IsUsingTraces is not set; once a record is found, IsUsingTraces is set even if the
        /// parser yields no items.
        /// </summary>
        public LeftoversCollectorResult GetFileSystemTraces(IInstalledProgramModel installedProgramModel,
            CancellationToken cancellationToken)
        {
            LeftoversCollectorResult result = new LeftoversCollectorResult();

            ApplicationDataEntity applicationsData = FindApplicationDataForProgram(installedProgramModel, cancellationToken);
            if(applicationsData is null)
            {
                return result;
            }

            result.IsUsingTraces = true;

            result.Leftovers.AddRange(GetTracedData(installedProgramModel,
                new TracedFilesAndFoldersLeftoversParser(applicationsData, cancellationToken), cancellationToken));

            return result;
        }

        /// <summary>
        /// Follows the same steps as GetFileSystemTraces, but hands the chosen record to the
        /// registry parser.
        /// </summary>
        public LeftoversCollectorResult GetRegistryTraces(IInstalledProgramModel installedProgramModel,
            CancellationToken cancellationToken)
        {
            LeftoversCollectorResult result = new LeftoversCollectorResult();

            ApplicationDataEntity applicationsData = FindApplicationDataForProgram(installedProgramModel, cancellationToken);
            if(applicationsData is null)
            {
                return result;
            }

            result.IsUsingTraces = true;

            result.Leftovers.AddRange(GetTracedData(installedProgramModel,
                new TracedRegistryLeftoversParser(applicationsData, cancellationToken), cancellationToken));

            return result;
        }
        #endregion

        #region Private region
        /// <summary>
        /// Returns null both when the cleaned name has no records and when any step throws; the
        /// bare catch also turns a cancellation here into null rather than an exception.
        /// </summary>
        private ApplicationDataEntity FindApplicationDataForProgram(IInstalledProgramModel installedProgramModel,
            CancellationToken cancellationToken)
        {
            try
            {
                string cleanName = ProgramNameParser.ClearProgramName(installedProgramModel.Name);

                IEnumerable<ApplicationDataEntity> allApplicationsDataEntity = unitOfWorkLeftovers.GetAllApplicationDataEntityByApp(cleanName);
                // This early return keeps the version helpers below from an empty sequence.
                if (allApplicationsDataEntity.Count() is 0)
                {
                    return null;
                }

                // Exact matching compares version strings, so "1.0" and "1.0.0" differ here and
                // fall through to the nearest-version step.
                IEnumerable<ApplicationDataEntity> allApplicationsDataEntitiesWithMatchedVersion = MatchVersionsInfo(installedProgramModel, allApplicationsDataEntity, cancellationToken);

                // These sequences are deferred Where queries, so each Count() and First() runs the
                // filter again, along with its cancellation check.
                if (allApplicationsDataEntitiesWithMatchedVersion.Count() is 0)
                {
                    allApplicationsDataEntitiesWithMatchedVersion = GetWithNearestVersion(installedProgramModel, allApplicationsDataEntity, cancellationToken);

                    if (allApplicationsDataEntitiesWithMatchedVersion.Count() is 0)
                    {
                        // When neither version step finds anything, every record for the name
                        // stays a candidate.
                        allApplicationsDataEntitiesWithMatchedVersion = allApplicationsDataEntity;
                    }
                }

                // A single candidate is returned without checking its platform.
                if (allApplicationsDataEntitiesWithMatchedVersion.Count() is 1)
                {
                    return allApplicationsDataEntitiesWithMatchedVersion.First();
                }

                IEnumerable<ApplicationDataEntity> allApplicationsDataEntitiesWithMatchedBitCapacity = MatchBitCapacity(installedProgramModel, allApplicationsDataEntitiesWithMatchedVersion, cancellationToken);

                // Platform only breaks ties; if no candidate shares the installed target platform,
                // the first version candidate is returned instead of null.
                if (allApplicationsDataEntitiesWithMatchedBitCapacity.Count() is 0)
                {
                    return allApplicationsDataEntitiesWithMatchedVersion.First();
                }

                return allApplicationsDataEntitiesWithMatchedBitCapacity.First();
            }
            catch
            {
                return null;
            }
        }

        private IEnumerable<ILeftoverItemModel> GetTracedData(IInstalledProgramModel installedProgramModel,
            TracedLeftoversDataParser tracedLeftoversDataParser, CancellationToken cancellationToken)
        {
            // This runs before the try, so cancellation on entry reaches the caller instead of
            // being turned into an empty list.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                IEnumerable<ILeftoverItemModel> foundTracedData = tracedLeftoversDataParser.GetTracedInfo();

                // At first, need validate before insert childs data, because some checks need before insert childs data
                IEnumerable<ILeftoverItemModel> validatedData = tracedLeftoversDataParser.ValidateItems(foundTracedData);

                IEnumerable<ILeftoverItemModel> validatedAndFinalData = validatedData;
                // Child items are added only when no other installed program has the same
                // publisher.
                if (!installedProgramModel.IsSamePublisherExistInInstalledPrograms)
                {
                    validatedAndFinalData = tracedLeftoversDataParser.PopulateTracedChilds(validatedData);
                }

                foreach (ILeftoverItemModel leftoverItem in validatedAndFinalData)
                {
                    // Each returned item records the installed program it belongs to.
                    leftoverItem.LeftoverHolder = installedProgramModel;
                }

                return validatedAndFinalData;
            }
            catch (AggregateException)
            {
                // Aggregate and cancellation exceptions go back to the caller; any other failure
                // becomes an empty list.
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return new List<ILeftoverItemModel>();
            }
        }

        /// <summary>
        /// Entries whose version does not parse are left out; an installed version that does not
        /// parse, or no parseable entry, leaves the caller with all entries for the name.
        /// </summary>
        private IEnumerable<ApplicationDataEntity> GetWithNearestVersion(IInstalledProgramModel installedProgramModel, IEnumerable<ApplicationDataEntity> applicationsData, CancellationToken cancellationToken)
        {
            if (!Version.TryParse(installedProgramModel.Version, out Version installedProgramModelVersion)) // if version unknown or unreadable, return all applications data
            {
                return applicationsData;
            }

            // Each parsed version is paired with its record, so the sort and the final filter work
            // on the same parsed values.
            List<KeyValuePair<Version, ApplicationDataEntity>> applicationDataVersions = new List<KeyValuePair<Version, ApplicationDataEntity>>();

            foreach (var applicationData in applicationsData)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (Version.TryParse(applicationData.AppVersion, out Version applicationDataVersion))
                {
                    applicationDataVersions.Add(new KeyValuePair<Version, ApplicationDataEntity>(applicationDataVersion, applicationData));
                }
            }

            // Sorts by the absolute difference in Major, then in Minor, Build and Revision; a
            // missing Build or Revision parses as -1 and is compared as that number.
            var orderedAppVersions = applicationDataVersions.OrderBy(applicationDataEntitiesVersion =>
            Math.Abs(installedProgramModelVersion.Major - applicationDataEntitiesVersion.Key.Major))
                .ThenBy(applicationDataEntitiesVersion =>
                Math.Abs(installedProgramModelVersion.Minor - applicationDataEntitiesVersion.Key.Minor))
                .ThenBy(applicationDataEntitiesVersion =>
                Math.Abs(installedProgramModelVersion.Build - applicationDataEntitiesVersion.Key.Build))
                .ThenBy(applicationDataEntitiesVersion =>
                Math.Abs(installedProgramModelVersion.Revision - applicationDataEntitiesVersion.Key.Revision)).ToList();

            // With no parseable records this is the default pair with a null key, but the list
            // filtered below is then empty, so an empty sequence is returned.
            KeyValuePair<Version, ApplicationDataEntity> nearestByVersionApplicationData = orderedAppVersions.FirstOrDefault();

            // Keeps every record that sits at the same per-component distance as the nearest one,
            // so versions above and below the installed one can both be kept.
            return applicationDataVersions.Where(applicationDataEntitiesVersion =>
                VersionsDeltaIsEqual(nearestByVersionApplicationData.Key, applicationDataEntitiesVersion.Key, installedProgramModelVersion)).
                Select(applicationDataEntitiesVersion =>
                applicationDataEntitiesVersion.Value);
        }

        private IEnumerable<ApplicationDataEntity> MatchBitCapacity(IInstalledProgramModel installedProgramModel, IEnumerable<ApplicationDataEntity> applicationsData,
            CancellationToken cancellationToken)
        {
            // Compares the installed TargetPlatform with each record's AppPlatform using ==, with
            // a cancellation check per record.
            return applicationsData.Where(applicationData =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                return installedProgramModel.TargetPlatform == applicationData.AppPlatform;
            });
        }

        private IEnumerable<ApplicationDataEntity> MatchVersionsInfo(IInstalledProgramModel installedProgramModel, IEnumerable<ApplicationDataEntity> applicationsData,
            CancellationToken cancellationToken)
        {
            // A null installed version matches every record, so the nearest-version step only runs
            // for a non-null version that equals no AppVersion.
            return applicationsData.Where(applicationData =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (installedProgramModel.Version is null)
                {
                    return true;
                }

                return installedProgramModel.Version.Equals(applicationData.AppVersion);
            });
        }

        private bool VersionsDeltaIsEqual(Version comparedVersion, Version compareFromVersion, Version compareToVersion)
        {
            return Math.Abs(compareFromVersion.Major - compareToVersion.Major) == Math.Abs(comparedVersion.Major - compareToVersion.Major) 
                && Math.Abs(compareFromVersion.Minor - compareToVersion.Minor) == Math.Abs(comparedVersion.Minor - compareToVersion.Minor) 
                && Math.Abs(compareFromVersion.Build - compareToVersion.Build) == Math.Abs(comparedVersion.Build - compareToVersion.Build) 
                && Math.Abs(compareFromVersion.Revision - compareToVersion.Revision) == Math.Abs(comparedVersion.Revision - compareToVersion.Revision);
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// The disposedValue flag makes repeat calls do nothing; the unit of work is disposed only
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    unitOfWorkLeftovers.Dispose();
                }
                disposedValue = true;
            }
        }

        private bool disposedValue;
        public void Dispose()
        {
            // The class has no finalizer, so within it this is the only call and disposing is
            // always true.
            Dispose(true);
        }
        #endregion
    }
}
