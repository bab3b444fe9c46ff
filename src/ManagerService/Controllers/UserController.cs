/*
 * Exposes REST endpoints to list, read, register, update and delete user accounts. It stores users
 * through UserDatabaseService, hashes passwords with ProfileLogic and gets the token kept on new
 * accounts from TokensService. Every action except registration needs an authenticated caller, and
 * update and delete also require the caller's email claim to match the stored account through
 * IsSignedInAs. Each action signals a failure by throwing a specific exception type inside its try
 * block, which a matching catch maps to a status code; any other exception becomes a 500 whose
 * body is the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Manager.Framework.Business;
using Manager.Interfaces.DTO;
using Manager.Interfaces.Models;
using Manager.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NSwag.Annotations;
using ManagerService.Service.Services;

namespace ManagerService.Controllers
{
	/// <summary>
	/// Class-level [Authorize] covers every action; CreateUser opts out with [AllowAnonymous] so
	/// accounts can be registered without a token.
	/// </summary>
	[Authorize]
	[ApiController]
	[Route("api/[controller]")]
	[OpenApiTag("User", Description = "User management")]
	public class UserController : ControllerBase
	{
		UserDatabaseService _userService;
		private TokensService _tokenService;
		private readonly ILogger<UserController> _logger;
		private readonly ProfileLogic _profileLogic;

		public UserController(ILogger<UserController> logger,
			UserDatabaseService userService,
			TokensService tokenService,
			ProfileLogic profileLogic)
		{
			_logger = logger;
			_userService = userService;
			_tokenService = tokenService;
			_profileLogic = profileLogic;
		}

		[ProducesResponseType(typeof(List<UserDetailDTO>), 200)]
		[ProducesResponseType(typeof(string), 500)]
		[HttpGet]
		public ObjectResult Get()
		{
			// Each stored user is mapped through ToDTO, so the body is the UserDetailDTO list
			// declared for 200; any store failure becomes a 500 carrying the exception text.
			try
			{
				List<User> users = _userService.GetAll();
				return Ok(users.Select(u => u.ToDTO()));
			}
			catch (Exception e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
			}
		}

		[ProducesResponseType(typeof(UserDetailDTO), 200)]
		[ProducesResponseType(typeof(string), 404)]
		[ProducesResponseType(typeof(string), 500)]
		[HttpGet("{id}")]
		public ObjectResult GetDetail(string id)
		{
			try
			{
				User u = _userService.GetById(id);

				// A null lookup result is turned into KeyNotFoundException so that it reaches the
				// 404 catch below instead of being returned as an empty 200.
				if (u == null)
				{
					throw new KeyNotFoundException("This user was not found");
				}

				return Ok(u.ToDTO());
			}
			catch (KeyNotFoundException e)
			{
				return NotFound(e.Message);
			}
			catch (Exception e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
			}
		}

		[AllowAnonymous]
		[ProducesResponseType(typeof(UserDetailDTO), 200)]
		[ProducesResponseType(typeof(string), 400)]
		[ProducesResponseType(typeof(string), 409)]
		[ProducesResponseType(typeof(string), 500)]
		[HttpPost]
		public ObjectResult CreateUser([FromBody] User newUser) {
			try
			{
				if (newUser == null)
				{
					throw new ArgumentNullException("User param is null");
				}

				// The token and creation time are set by the server and overwrite whatever the
				// request body sent for them.
				newUser.Token = _tokenService.GenerateToken(newUser.Email).ToString();
				newUser.DateCreation = DateTime.Now;
				// The duplicate check loads every user and compares emails in memory; a match
				// throws InvalidOperationException, which the catch maps to 409 Conflict.
				List<User> users = _userService.GetAll();

				if (users.Select(u => u.Email).Contains(newUser.Email))
				{
					throw new InvalidOperationException("This Email is already used");
				}

				// Hashing runs only after the duplicate check passes and before Create, so the
				// store receives the hashed password and not the submitted text.
				newUser.Password = _profileLogic.HashPassword(newUser.Password);
				User userCreated = _userService.Create(newUser);
				return Ok(userCreated.ToDTO());
			}
			catch (ArgumentNullException e)
			{
				return BadRequest(e.Message);
			}
			catch (InvalidOperationException e)
			{
				return Conflict(e.Message);
			}
			catch (Exception e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
			}
		}

		[ProducesResponseType(typeof(UserDetailDTO), 200)]
		[ProducesResponseType(typeof(string), 400)]
		[ProducesResponseType(typeof(string), 403)]
		[ProducesResponseType(typeof(string), 404)]
		[ProducesResponseType(typeof(string), 500)]
		[HttpPut]
		public ObjectResult UpdateUser([FromBody] User updatedUser) {
			try {
				if (updatedUser == null)
				{
					throw new ArgumentNullException("User param is null");
				}

				// The account is found by the Id in the body, so an unknown Id gives 404 before
				// ownership is checked, and an existing account owned by someone else gives 403.
				User user = _userService.GetById(updatedUser.Id);
				if (user == null)
				{
					throw new KeyNotFoundException("User does not exist");
				}

				if (!IsSignedInAs(user))
				{
					throw new UnauthorizedAccessException("Only this user can update this account");
				}

				// Omitted passwords keep the stored hash; the token and creation date stay as stored.
				updatedUser.Password = string.IsNullOrEmpty(updatedUser.Password) ? user.Password : _profileLogic.HashPassword(updatedUser.Password);
				updatedUser.Token = user.Token;
				updatedUser.DateCreation = user.DateCreation;

				// Update gets the body's Id together with the merged object, and the user it
				// returns is what the response shows.
				User userUpdated = _userService.Update(updatedUser.Id, updatedUser);
				return Ok(userUpdated.ToDTO());
			}
			catch (ArgumentNullException e)
			{
				return BadRequest(e.Message);
			}
			catch (KeyNotFoundException e)
			{
				return NotFound(e.Message);
			}
			catch (UnauthorizedAccessException e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status403Forbidden };
			}
			catch (Exception e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
			}
		}

		[ProducesResponseType(typeof(string), 202)]
		[ProducesResponseType(typeof(string), 400)]
		[ProducesResponseType(typeof(string), 403)]
		[ProducesResponseType(typeof(string), 404)]
		[ProducesResponseType(typeof(string), 500)]
		[HttpDelete("{id}")]
		public ObjectResult DeleteUser(string id) {
			try
			{
				if (id == null)
				{
					throw new ArgumentNullException("User param is null");
				}

				User user = _userService.GetById(id);
				if (user == null)
				{
					throw new KeyNotFoundException("User does not exist");
				}

				// The same ownership rule as UpdateUser applies: a claim value that differs from
				// the stored email only in letter case still matches.
				if (!IsSignedInAs(user))
				{
					throw new UnauthorizedAccessException("Only this user can delete this account");
				}

				_userService.Remove(id);
				// Success answers 202 with a fixed message, not the deleted user.
				return new ObjectResult("The user has been deleted") { StatusCode = StatusCodes.Status202Accepted };
			}
			catch (ArgumentNullException e)
			{
				return BadRequest(e.Message);
			}
			catch (KeyNotFoundException e)
			{
				return NotFound(e.Message);
			}
			catch (UnauthorizedAccessException e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status403Forbidden };
			}
			catch (Exception e)
			{
				return new ObjectResult(e.Message) { StatusCode = StatusCodes.Status500InternalServerError };
			}
		}

		/// <summary>
		/// True when the bearer token was given to this user (tokens carry the email, lowercased).
		/// </summary>
		private bool IsSignedInAs(User user)
		{
			// A missing email claim gives null through the null-conditional, and the comparison
			// then fails for any non-null stored email.
			return string.Equals(user.Email, User.FindFirst(ClaimTypes.Email)?.Value, StringComparison.OrdinalIgnoreCase);
		}
	}
}
