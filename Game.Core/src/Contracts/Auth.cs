/*
 * Data contracts for accounts, sign-in, registration, password reset, player slots and settings.
 * Each is a [Serializable] class of public fields with no behaviour.
 */
using System;

namespace Game.Contracts
{
    // Accounts, sign-in, player slots and settings.
    [Serializable]
    public class AccountDto
    {
        public string accountId;
        public bool hasCharacter;
        public string username;
    }

    [Serializable]
    public class AuthResponse
    {
        /// <summary>
        /// The access token comes with its lifetime as a plain int of seconds, here and in
        /// SelectPlayerResponse; turning that into a moment in time is up to the reader.
        /// </summary>
        public string accessToken;
        public AccountDto account;
        public int expiresInSeconds;
        public string refreshToken;
    }

    [Serializable]
    public class LoginRequest
    {
        /// <summary>
        /// LoginRequest and ResetPasswordRequest take one identifier string, while RegisterRequest
        /// sends username and email as separate fields.
        /// </summary>
        public string identifier;
        public string password;
    }

    [Serializable]
    public class RegisterRequest
    {
        public string accessCode;
        public string email;
        public string password;
        public string username;
    }

    [Serializable]
    public class RegisterResponse
    {
        public string recoveryCode;
    }

    [Serializable]
    public class RefreshRequest
    {
        public string refreshToken;
    }

    [Serializable]
    public class ResetPasswordRequest
    {
        public string code;
        public string identifier;
        public string newPassword;
    }

    [Serializable]
    public class ResetPasswordResponse
    {
        public string recoveryCode;
    }

    [Serializable]
    public class ErrorResponse
    {
        public string code;
        public string message;
    }

    [Serializable]
    public class SettingsDto
    {
        /// <summary>
        /// Sfx, music and crowd each have their own switch and float volume, matching by name the
        /// properties AudioManager exposes. The separate volume field is not tied to them here.
        /// </summary>
        public bool crowdOn;
        public float crowdVolume;
        public bool fullscreen;
        public bool musicOn;
        public float musicVolume;
        public bool notifySound;
        public bool reduceEffects;
        public bool sfxOn;
        public float sfxVolume;
        public float volume;
    }

    [Serializable]
    public class PlayersDto
    {
        public int activeSlot;
        public int kitLimit;
        public int kitsAvailable;
        public int kitsBought;
        public PlayerSlotDto[] slots;
    }

    [Serializable]
    public class PlayerSlotDto
    {
        public int age;
        /// <summary>
        /// The avatar is stored as int indices (eyeColor, hairColor, hairStyle, skinTone) plus a
        /// look string. Gender, nationality, position and state are free strings rather than enums
        /// or bools.
        /// </summary>
        public int eyeColor;
        public string gender;
        public int hairColor;
        public int hairStyle;
        public string look;
        public string name;
        public string nationality;
        public int overall;
        public string position;
        public int skinTone;
        public int slot;
        public string state;
        public string teamName;
    }

    [Serializable]
    public class SelectPlayerRequest
    {
        public int slot;
    }

    [Serializable]
    public class SelectPlayerResponse
    {
        public string accessToken;
        public int expiresInSeconds;
        public bool hasCharacter;
    }
}
