using System;
using System.Buffers;
using System.Numerics;
using System.Runtime;
using RalnoNia.Components;
using RalnoNia.Core;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct GuiConfigDebugger {
    private partial struct SectionScope : IDisposable {
        public void Dispose() {
            nodeScope.Dispose();
            dataScope.Dispose();
        }
    }
}
