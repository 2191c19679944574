/*
 * Abstracts user dialogs: file and folder pickers, save and open prompts, confirmations, and a
 * portable-file password returned as a char array.
 */
namespace ControlCfdiFiscal.ViewModels;

public interface IUserDialogs
{
    string[] SelectXmlFiles();
    string SelectXmlFolder();
    string SaveDossier(string suggestedName);
    string OpenDossier();
    string SaveExcel(string suggestedName);
    bool ConfirmReplaceSession();
    bool ConfirmSatQuery();
    string SelectPortablePath(bool exporting);
    char[] RequestPortablePassword(bool exporting);
}
