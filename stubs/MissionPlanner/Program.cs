// Stand-in for Mission Planner, the host program the plug-in runs in; it is not rebuilt here.
// Its version resource reads $(Version) (1.3.83 by default, so the selector can detect it), and
// when started it appends its arguments, joined by '|', to MissionPlanner.started.txt in its
// working directory and exits, so a restart by the update host can be seen.
using System;
using System.IO;

namespace MissionPlanner
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            File.AppendAllText("MissionPlanner.started.txt", string.Join("|", args) + Environment.NewLine);
        }
    }
}
