using System;
using System.IO;
using MOL.SYN;
using MOL.WM;

// Lists the modules on USB, then drives a WM401 and a SYN101 opened from the ini files beside
// this program. With CYAPI_TRACE=1 the stand-in for the USB stack prints each write.
using (WM_Group_API group = new WM_Group_API())
{
    Console.WriteLine("modules: " + group.number);
    for (ushort i = 0; i < group.number; i++)
    {
        Console.WriteLine("module " + i + ": SN " + group.get_sn(i));
    }
}

Console.WriteLine("WM401: lines, selectors, a sine table, master and DDR reset");
using (WM_API wm = new WM_API(Path.Combine(AppContext.BaseDirectory, "WM401.ini")))
{
    wm.dac_reset = true;
    wm.index_reset = true;
    wm.rz = true;
    wm.sel = 1;
    wm.tsel0 = 2;
    wm.tsel1 = 3;
    wm.tsel2 = 4;
    wm.tsel3 = 5;
    wm.freq_A = 1;
    wm.freq_B = 4;
    wm.tc(0, true);
    wm.reset_master();
    wm.ddrrst();
}

Console.WriteLine("SYN101: frequency and phase codes on both channels, reset");
using (SYN syn = new SYN(Path.Combine(AppContext.BaseDirectory, "SYN101.ini")))
{
    syn.frequency_code_cha = 1000;
    syn.frequency_code_chb = 2000;
    syn.phase_code_cha = 90;
    syn.phase_code_chb = 180;
    syn.reset = true;
    syn.reset = false;
}
