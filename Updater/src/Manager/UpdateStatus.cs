/*
 * Names the states of an update, from START_UPDATE through FINISH or ERROR.
 */
namespace Updater.Manager
{
    public enum UpdateStatus
    {
        START_UPDATE,
        DOWNLOADING,
        UNZIPING,
        INSTALLING,
        FINISH,
        ERROR,
    }
}
