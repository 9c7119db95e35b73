namespace Oblatix.ManicTime.Server.Users
{
    using Shared;
    using Shared.AppSettings;
    using Shared.Users;
    using Autofac;

    /// <inheritdoc />
    public partial class UserService : IUserService
    {
    }
}
