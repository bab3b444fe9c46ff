/*
 * Holds fixed authorization names: the scope string that TokensService writes into each TokenDTO,
 * and one policy, Policies.Admin, that lists the Permissions.Admin claim value.
 */
using System;
using System.Collections.Generic;
using Manager.Interfaces.Models;

namespace ManagerService.Service
{
    static class Security
    {
        public const string Scope = "Manager-api";

        public static readonly Dictionary<Type, string[]> ProfilesConfiguration = new Dictionary<Type, string[]>();

        public static readonly Policy[] PoliciesConfiguration = {
            new Policy()
            {
                Name = Policies.Admin,
                Claims = new[]
                {
                    Permissions.Admin
                }
            }
        };

        class Permissions
        {
            public const string Admin = "Manager.admin";
        }

        /// <summary>
        /// Distinct from System.Security.Claims.ClaimTypes, which is the class TokensService uses
        /// for its email claim.
        /// </summary>
        public class ClaimTypes
        {
            public const string Permission = "Permission";
        }

        public class Policies
        {
            public const string Admin = "Manager.Administration";
        }
    }
}
