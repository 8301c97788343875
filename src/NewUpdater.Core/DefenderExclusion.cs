using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>Adds folders to Windows Defender's exclusions.</summary>
    public interface IDefenderExclusionApplier
    {
        ExclusionOutcome AddExclusionPaths(string[] paths);
    }

    /// <summary>The install folder and its Game folder go to Windows Defender's exclusions.</summary>
    public sealed class DefenderExclusion
    {
        public const string GameFolder = "Game";

        private readonly IDefenderExclusionApplier applier;

        public DefenderExclusion(IDefenderExclusionApplier applier)
        {
            this.applier = applier;
        }

        public ExclusionOutcome Apply(string installDirectory)
        {
            string root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
            return applier.AddExclusionPaths(new[] { root, Path.Combine(root, GameFolder) });
        }
    }

    /// <summary>MSFT_MpPreference's Add through WMI.</summary>
    public sealed class DefenderWmiApplier : IDefenderExclusionApplier
    {
        private const string DefenderNamespace = @"root\Microsoft\Windows\Defender";
        private const string PreferenceClass = "MSFT_MpPreference";

        public ExclusionOutcome AddExclusionPaths(string[] paths)
        {
            try
            {
                var scope = new ManagementScope(DefenderNamespace);
                scope.Connect();
                using (var preference = new ManagementClass(scope, new ManagementPath(PreferenceClass), null))
                using (ManagementBaseObject input = preference.GetMethodParameters("Add"))
                {
                    input["ExclusionPath"] = paths;
                    using (ManagementBaseObject output = preference.InvokeMethod("Add", input, null))
                    {
                        object result = output == null ? null : output["ReturnValue"];
                        return result == null || Convert.ToInt64(result) == 0 ? ExclusionOutcome.Added : ExclusionOutcome.Failed;
                    }
                }
            }
            catch (ManagementException error) when (error.ErrorCode == ManagementStatus.InvalidNamespace
                || error.ErrorCode == ManagementStatus.InvalidClass
                || error.ErrorCode == ManagementStatus.NotFound)
            {
                return ExclusionOutcome.Unavailable;
            }
            catch (Exception error) when (error is ManagementException || error is UnauthorizedAccessException)
            {
                return ExclusionOutcome.Failed;
            }
            catch (Exception error) when (error is COMException || error is NotImplementedException)
            {
                // No WMI service, or no WMI at all (Mono).
                return ExclusionOutcome.Unavailable;
            }
        }
    }
}
