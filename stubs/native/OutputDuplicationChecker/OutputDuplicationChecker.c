/* Stand-in for OutputDuplicationChecker.dll, which LGSProcHelper (AlveVik/src/LGSProcHelper.cs)
   asks whether this machine's graphics output can be duplicated for a livestream. The answer is
   yes, so the page is offered livestreaming and the livestream helper (whose OutputDuplication.dll
   stand-in records what it is given) can be started. */

int canDuplicateOutput(void)
{
    return 1;
}
