/*
 * A SourceInfo whose only difference is that both constructors set m_Hidden to true, so
 * GetCompatibleSources skips it unless showHidden is passed. XmlSerializer uses the parameterless
 * constructor when an ApprovedSources entry is written as a HiddenSourceInfo element.
 */
namespace Agilent.SAPhysics.ExternalSourceDriver
{
    public class HiddenSourceInfo : SourceInfo
    {
        public HiddenSourceInfo()
        { m_Hidden = true; }

        public HiddenSourceInfo(string ManufacturerIn, string ModelIn, string SourceTypeIn, string[] VisaInterfaceTypesIn, double FreqMinIn, double FreqMaxIn, 
            double FreqResIn, double AmplMinIn, double AmplMaxIn, double AmplResIn, bool StepSweepIn, int StepSweepPointsMaxIn, bool StepSweepLogIn, bool SweepReverseIn, bool ListSweepIn, int ListSweepPointsMaxIn, bool BusTriggerIn, bool ExtTriggerIn)
            :base(ManufacturerIn, ModelIn, SourceTypeIn, VisaInterfaceTypesIn, FreqMinIn, FreqMaxIn,FreqResIn, AmplMinIn, AmplMaxIn, AmplResIn, StepSweepIn, StepSweepPointsMaxIn,StepSweepLogIn, SweepReverseIn,ListSweepIn, ListSweepPointsMaxIn, BusTriggerIn, ExtTriggerIn)
        { m_Hidden = true; }
    }
}
