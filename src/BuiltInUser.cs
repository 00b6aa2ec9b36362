/*
 * Built-in Windows service accounts that ProcessCreation can log on as.
 */
namespace Nordetra.Kernel {
    enum BuiltInUser {
        None,
        LocalService,
        NetworkService,
        System
    }
}
