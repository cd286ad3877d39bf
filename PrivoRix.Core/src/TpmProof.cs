namespace PrivoRix;

/// <summary>Prova de posse do TPM: a resposta à sessão do servidor.</summary>
public sealed record TpmProof(string Parameters, string NonceTpm, int Attributes, string Hmac);

/// <summary>Desafio da primeira metade do protocolo: a sessão do servidor, já cifrada.</summary>
public sealed record TpmStart(string EncryptedSalt, string NonceCaller);

/// <summary>A autorização do servidor para emitir a ativação.</summary>
public sealed record TpmAuthorization(string NonceCaller, string Hmac, int Attributes);
