/*
 * Lists message kinds as upper-case identifiers. The values are implicit and positional, starting
 * at 0 with REQUEST_CLOSE_CONFIRMATION. Inserting or reordering members therefore renumbers every
 * member after it, which matters wherever these values are stored or exchanged as integers.
 */
namespace ui.brain.Messages
{
    public enum MessageType
    {
        REQUEST_CLOSE_CONFIRMATION,
        SET_ALLOW_VAULT_ERASE,
        SET_PROXY_SETTINGS,
        SET_SAVE_PROXY_SETTINGS_RESULT,
        SET_SAVING_SETTINGS_RESULT,
        SET_SETTINGS_AND_DEFAULTS,
        SET_START_VAULT_ERASE_RESULT,
        UPDATE_FILE_ISSUES,
        SET_ALERTS_STATE,
        UPDATE_VAULT_ERASE_STATUS,
        OPEN_ABOUT_MODAL,
        SET_ACTIVATE_RESULT,
        SET_ACTIVATION_AUTO_CONFIG,
        SET_ACTIVATION_INFO_RESULT,
        COMPLETE_FORCED_SCAN,
        HOME_UPDATE_STATE,
        SET_CURRENT_ACTIVITY,
        SET_LAST_RESTORE_RESULT,
        UPDATE_BACKUP_STATS,
        UPDATE_CONFIG,
        UPDATE_RECENT_ACTIVITY,
        UPDATE_RECENT_ACTIVITY_DETAILS,
        UPDATE_SCAN_STATE,
        UPDATE_PROCESSING_INFO,
        SET_DEVICE_PROVISION,
        LICENSE_TERMS_ERROR,
        SELECT_FOLDER,
        SELECT_FOLDER_ERROR,
        SET_POLICY_SAVE_RESULT,
        SET_PROTECT_SET,
        CONFIRM_RESTORABILITY,
        SET_RESTORE_JOB_CONFIRMATION,
        SET_SELECT_RESTORE_FOLDER_RESULT,
        SET_SUGGESTED_RESTORE_DATES,
        UPDATE_CURRENT_RESTORE_FILE_DETAILS,
        UPDATE_RESTORE_CURRENT_VIEW,
        UPDATE_RESTORE_DOWNLOAD_STATUS,
        UPDATE_RESTORE_JOB_DETAILS,
        /// <summary>
        /// Last member, numbered 38, because counting starts at 0 and there are 39 members.
        /// </summary>
        UPDATE_RESTORE_SEARCH_VIEW
    }
}
