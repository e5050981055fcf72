/*
 * Derives a machine id from context values. Part one is binding 1; part two is binding 2 plus
 * binding 4 on Windows, or plus binding 5 on macOS only when binding 2 is blank. The two parts are
 * concatenated, hashed with CommonUtils.ComputeSHA1Hash and Base64 encoded, and a null context
 * gives an empty string.
 */
using System;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    public class MachineIdGenerator
    {
        private IRuntimeInfo m_RuntimeInfo;

        public MachineIdGenerator(IRuntimeInfo runtimeInfo)
        {
            m_RuntimeInfo = runtimeInfo;
        }

        public string GetMachineId(IContextProvider ctx)
        {
            if (ctx is null)
            {
                return string.Empty;
            }

            return Convert.ToBase64String(CommonUtils.ComputeSHA1Hash(GetMachineIdPart1(ctx) + GetMachineIdPart2(ctx)));
        }

        string GetMachineIdPart1(IContextProvider ctx)
        {
            ctx.TryGetValue("Legacy.MachineBinding1", out var mac);

            return mac;
        }

        string GetMachineIdPart2(IContextProvider ctx)
        {
            ctx.TryGetValue("Legacy.MachineBinding2", out var mac);

            var part2 = mac;
            if (m_RuntimeInfo.IsWindows)
            {
                ctx.TryGetValue("Legacy.MachineBinding4", out var win);

                // C# concatenation treats a null string as empty, so a missing value leaves part2
                // unchanged.
                part2 += win;
            }
            else if (m_RuntimeInfo.IsOSX && string.IsNullOrWhiteSpace(mac))
            {
                ctx.TryGetValue("Legacy.MachineBinding5", out var osx);

                if (!string.IsNullOrWhiteSpace(osx))
                {
                    part2 += osx;
                }
            }

            return part2;
        }
    }
}
