using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics;

using SitelHidFwuWrapper;
using JabraUsbApi;

namespace FwuInterface
{
    static class Helpers
    {
        /// <summary>
        /// Sorts by descending UpdateOrder (target2 is compared to target1). Pushing a list in this
        /// order leaves the lowest UpdateOrder on top of the stack, so it is popped first. For
        /// example, orders 3, 1, 2 sort to 3, 2, 1, and popping then yields 1, 2, 3. List.Sort is
        /// not stable, so targets with equal UpdateOrder have no guaranteed relative order.
        /// </summary>
        private static readonly Comparison<SitelFirmwareUpdater.UpdateTarget> PushOrdering =
            delegate(SitelFirmwareUpdater.UpdateTarget target1, SitelFirmwareUpdater.UpdateTarget target2)
            {
                return target2.UpdateOrder.CompareTo(target1.UpdateOrder);
            };

        /// <summary>
        /// Checks whether or not a build vector is valid for a generic update.
        /// It is vector is valid for a generic update if 
        /// 1) there is at least one firmware target defined
        /// 2) every firmware target contains a 
        ///     - defined SitelHidFwuTargetId
        ///     - defined TargetGnpAddress
        ///     - defined UpdateOrder
        /// </summary>
        public static bool IsBuildVectorValidForGenericUpdate(BuildVectorInfo buildVectorInfo)
        {
            // An empty FirmwareFiles is rejected. LanguagePacks may be empty.
            if (buildVectorInfo.FirmwareFiles.Count == 0)
            {
                return false;
            }

            foreach (BuildVectorInfo.FirmwareInfo targetInfo in buildVectorInfo.FirmwareFiles.Values)
            {
                // A -1 in any of the three fields makes the whole vector invalid, not just that
                // target.
                if (targetInfo.SitelHidFwuTargetId == -1 ||
                    targetInfo.TargetGnpAddress == -1 ||
                    targetInfo.UpdateOrder == -1)
                {
                    return false;
                }
            }

            // Every language pack is checked, not only the one for a particular region.
            foreach (BuildVectorInfo.LanguagePackInfo languagePackInfo in buildVectorInfo.LanguagePacks.Values)
            {
                if (languagePackInfo.SitelHidFwuTargetId == -1 ||
                    languagePackInfo.TargetGnpAddress == -1 ||
                    languagePackInfo.UpdateOrder == -1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the firmware targets for a specific language pack to the specified updateTargetStack.
        /// Scan operation, no communication with device. May thus throw exceptions.
        /// </summary>
        /// <param name="updateTargetStack">stack to add targets to</param>
        /// <param name="regionCode">region code to use (see LangagueRegionCodes)</param>
        /// <param name="buildVectorInfo">build vector without corrupt firmware targets</param>
        /// <returns>whether or not the push operation was successful</returns>
        public static bool PushUpdateTargets(BuildVectorInfo buildVectorInfo, Stack<SitelFirmwareUpdater.UpdateTarget> updateTargetStack, int regionCode)
        {
            // Targets are collected here first, so an early false return leaves updateTargetStack
            // untouched. New targets go on top of whatever the stack already holds.
            List<SitelFirmwareUpdater.UpdateTarget> targetList = new List<SitelFirmwareUpdater.UpdateTarget>();

            foreach (BuildVectorInfo.FirmwareInfo targetInfo in buildVectorInfo.FirmwareFiles.Values)
            {
                if (targetInfo.SitelHidFwuTargetId == -1 ||
                    targetInfo.TargetGnpAddress == -1 ||
                    targetInfo.UpdateOrder == -1)
                {
                    return false;
                }

                Target sitelHidFwTarget;
                // Ids that are not defined members of Target are rejected instead of being cast to
                // an undefined enum value.
                if (Enum.IsDefined(typeof(Target), targetInfo.SitelHidFwuTargetId))
                {
                    sitelHidFwTarget = (Target)targetInfo.SitelHidFwuTargetId;
                }
                else
                {
                    return false;
                }

                targetList.Add(new SitelFirmwareUpdater.UpdateTarget(
                    targetInfo.UpdateOrder, sitelHidFwTarget, targetInfo.Filename, targetInfo.TargetName, targetInfo.SubtargetName));
            }

            /* Add update target for the language pack if found for the specified regionCode */
            BuildVectorInfo.LanguagePackInfo languagePackInfo;
            // A regionCode of -1 means no language pack is added. A region missing from
            // LanguagePacks is skipped silently and still returns true.
            if (regionCode != -1 && buildVectorInfo.LanguagePacks.TryGetValue(regionCode, out languagePackInfo))
            {
                if (languagePackInfo.SitelHidFwuTargetId == -1 ||
                    languagePackInfo.TargetGnpAddress == -1 ||
                    languagePackInfo.UpdateOrder == -1)
                {
                    return false;
                }

                Target sitelHidFwTarget;
                if (Enum.IsDefined(typeof(Target), languagePackInfo.SitelHidFwuTargetId))
                {
                    sitelHidFwTarget = (Target)languagePackInfo.SitelHidFwuTargetId;
                }
                else
                {
                    return false;
                }

                targetList.Add(new SitelFirmwareUpdater.UpdateTarget(
                    languagePackInfo.UpdateOrder, sitelHidFwTarget, languagePackInfo.LanguagePackFilename,
                    "language pack", null));
            }

            // The sort must come before pushing, because the stack reverses the pushed order.
            targetList.Sort(PushOrdering);

            foreach (SitelFirmwareUpdater.UpdateTarget target in targetList)
            {
                updateTargetStack.Push(target);
            }

            return true;
        }

        /// <summary>
        /// Adds the firmware targets for a specific language pack to the specified updateTargetStack.
        /// The exact content depends on what we are allowed to update according to the update restrictions,
        /// and whether or not the requested update version actually differs from the current version.
        /// Exceptions may be thrown in here due to HID communication and incorrect file paths,
        /// so it should be treated accordingly.
        /// </summary>
        /// <param name="updateTargetStack">stack to add targets to</param>
        /// <param name="regionCode">region code to use (see LangagueRegionCodes)</param>
        /// <param name="buildVectorInfo">build vector without corrupt firmware targets</param>
        /// <returns>
        /// success or precondition error status code:
        /// 0. Success
        /// 5. Failure, internal error
        /// 11. Failure, failed parsing firmware version of ear bud cradle
        /// 12. Failure, failed parsing bud or language version
        /// </returns>
        public static PreconditionStatusCode PushUpdateTargetsThatAreNotUpToDate(IJabraHidDevice device, BuildVectorInfo buildVectorInfo, Stack<SitelFirmwareUpdater.UpdateTarget> updateTargetStack, int regionCode)
        {
            // Targets are collected before pushing, so any failure status leaves updateTargetStack
            // unchanged.
            List<SitelFirmwareUpdater.UpdateTarget> targetList = new List<SitelFirmwareUpdater.UpdateTarget>();

            /* Add update target for all firmware targets that have a differing version */
            foreach (BuildVectorInfo.FirmwareInfo targetInfo in buildVectorInfo.FirmwareFiles.Values)
            {
                if (targetInfo.SitelHidFwuTargetId == -1 ||
                    targetInfo.TargetGnpAddress == -1 ||
                    targetInfo.UpdateOrder == -1)
                {
                    return PreconditionStatusCode.INTERNAL_ERROR;
                }

                Target sitelHidFwTarget;
                if (Enum.IsDefined(typeof(Target), targetInfo.SitelHidFwuTargetId))
                {
                    sitelHidFwTarget = (Target)targetInfo.SitelHidFwuTargetId;
                }
                else
                {
                    return PreconditionStatusCode.INTERNAL_ERROR;
                }

                // The try covers both the device read and the Version parse. A malformed version
                // string throws here too and maps to the same status codes.
                try
                {
                    Version installedVersion;
                    // Earbud targets read their version from a different string parameter than all
                    // other targets. Both reads use the target's own GNP address.
                    if (targetInfo.TargetId == BuildVectorInfo.TargetID.EARBUD)
                    {
                        installedVersion = new Version(device.GetStringParameter(
                            5026, targetInfo.TargetGnpAddress));
                    }
                    else
                    {
                        installedVersion = new Version(device.GetStringParameter(
                            3502, targetInfo.TargetGnpAddress));
                    }
                
                    // Any difference triggers an update, so an installed version newer than the
                    // build vector's is also replaced.
                    if (installedVersion.CompareTo(targetInfo.Version) != 0)
                    {
                        targetList.Add(new SitelFirmwareUpdater.UpdateTarget(
                            targetInfo.UpdateOrder, sitelHidFwTarget, targetInfo.Filename,
                            targetInfo.TargetName, targetInfo.SubtargetName));
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Exception reading FW version from GNP address {0}: {1}",
                        targetInfo.TargetGnpAddress, e.Message));
                    // A failure at GNP address 10 is reported with the cradle status code. A
                    // failure at any other address gets the bud-or-language code.
                    if (targetInfo.TargetGnpAddress == 10)
                    {
                        return PreconditionStatusCode.FAILED_PARSING_EARBUD_CRADLE_FIRMWARE_VERSION;
                    }
                    else
                    {
                        return PreconditionStatusCode.FAILED_PARSING_BUD_OR_LANGUAGE_VERSION;
                    }
                }
            }

            /* Add update target for the language pack if found for the specified regionCode, applicable for
             * the device and not up to date */
            BuildVectorInfo.LanguagePackInfo languagePackInfo;
            // The language pack is only considered on devices that support LANGUAGE_REGION. If no
            // pack exists for regionCode, it is skipped and the result can still be SUCCESS.
            if (device.IsParameterSupported(Parameters.LANGUAGE_REGION) &&
                buildVectorInfo.LanguagePacks.TryGetValue(regionCode, out languagePackInfo))
            {
                if (languagePackInfo.SitelHidFwuTargetId == -1 ||
                    languagePackInfo.TargetGnpAddress == -1 ||
                    languagePackInfo.UpdateOrder == -1)
                {
                    return PreconditionStatusCode.INTERNAL_ERROR;
                }

                Target sitelHidFwTarget;
                if (Enum.IsDefined(typeof(Target), languagePackInfo.SitelHidFwuTargetId))
                {
                    sitelHidFwTarget = (Target)languagePackInfo.SitelHidFwuTargetId;
                }
                else
                {
                    return PreconditionStatusCode.INTERNAL_ERROR;
                }

                int installedRegionCode;
                // The region read and the version read fail separately, so the trace names which
                // value could not be read. Both failures return the same status code.
                try
                {
                    installedRegionCode = device.GetIntegerParameter(
                        Parameters.LANGUAGE_REGION, languagePackInfo.TargetGnpAddress);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Exception reading region code from GNP address {0}: {1}",
                        languagePackInfo.TargetGnpAddress, e.Message));
                    return PreconditionStatusCode.FAILED_PARSING_BUD_OR_LANGUAGE_VERSION;
                }

                try
                {
                    Version installedVersion = new Version(device.GetStringParameter(Parameters.LANGUAGE_PACK_VERSION,
                        languagePackInfo.TargetGnpAddress));
                    // Same version but a different installed region still reinstalls the pack,
                    // since the pack content depends on the region.
                    if (installedVersion.CompareTo(languagePackInfo.LanguagePackVersion) != 0 ||
                        installedRegionCode != regionCode)
                    {
                        targetList.Add(new SitelFirmwareUpdater.UpdateTarget(
                            languagePackInfo.UpdateOrder, sitelHidFwTarget, languagePackInfo.LanguagePackFilename,
                            "language pack", null));
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Exception reading language pack version from GNP address {0}: {1}",
                        languagePackInfo.TargetGnpAddress, e.Message));
                    return PreconditionStatusCode.FAILED_PARSING_BUD_OR_LANGUAGE_VERSION;
                }
            }

            targetList.Sort(PushOrdering);

            foreach (SitelFirmwareUpdater.UpdateTarget target in targetList)
            {
                updateTargetStack.Push(target);
            }

            return PreconditionStatusCode.SUCCESS;
        }
    }
}
