// The methods of Bestiary96Run (PortApp.Bestiary96.cs) that RunBestiary96Proof calls. The steps are the
// ones Bestiary96Steps.Run (PortApp.Bestiary96Steps.cs) runs; the run's fields are kept in step with it so the restore in
// RunBestiary96Proof sees every object the steps created.
using System;
using System.Collections;
using System.IO;

namespace AlbeTec
{
    public sealed partial class PortApp
    {
        private sealed partial class Bestiary96Run
        {
            internal void OnFixtureNotice(string message)
            {
                if (message != null && message.StartsWith("Save failed: ", StringComparison.Ordinal)) p.saveFailures++;
            }

            internal bool SourceMatches(ApexSourceReceipt s)
            {
                return File.Exists(Path.Combine(p.sourceDirectory, s.name)) && ProgressionSha256(Path.Combine(p.sourceDirectory, s.name)) == s.sha256;
            }

            internal IEnumerator Steps()
            {
                Bestiary96Steps steps = new Bestiary96Steps { p = p, oldScreen = oldScreen, app = app, oldSelection = oldSelection, es = es, ray = ray, original = original, module = module, output = output, notices = notices };
                IEnumerator body = steps.Run();
                try
                {
                    while (body.MoveNext())
                    {
                        Adopt(steps);
                        yield return body.Current;
                    }
                }
                finally
                {
                    Adopt(steps);
                }
            }

            private void Adopt(Bestiary96Steps steps)
            {
                holder = steps.holder; fixture = steps.fixture; legacy = steps.legacy; journal = steps.journal; trail = steps.trail; captures = steps.captures;
            }
        }
    }
}
