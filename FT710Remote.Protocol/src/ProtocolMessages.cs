using System;

namespace FT710Remote.Protocol;

/// <summary>
/// Ответ станции после регистрации в прямом соединении.
/// </summary>
public sealed record DirectStationRegisteredResponse(string SessionToken);

/// <summary>
/// Первый запрос клиента в прямом соединении: pairing-код, версия приложения
/// и имя устройства.
/// </summary>
public sealed record DirectPairRequest(
    string PairingCode,
    string AppVersion,
    string DeviceName);

/// <summary>
/// Persistent-вход: клиент предъявляет уже сохранённый <see cref="ClientId"/> и
/// выданный при pair-е <see cref="PersistentCredential"/>, без нового pairing-кода.
/// </summary>
public sealed record DirectAuthenticateRequest(
    string ClientId,
    string PersistentCredential,
    string AppVersion,
    string DeviceName);

/// <summary>
/// Минимальный ответ станции после `direct.pair.request` или
/// `direct.authenticate.request`.
///
/// Поля <see cref="ClientId" /> и <see cref="PersistentCredential" /> заполняются только
/// в ответе на pair-запрос: в этом случае у клиента ещё нет постоянного `client.id`
/// и он получает его от станции. В ответе на authenticate эти поля остаются `null`.
/// </summary>
public sealed record DirectSessionResponse(
    string SessionId,
    string SessionToken,
    string StationId,
    string StationName,
    string? ClientId = null,
    string? PersistentCredential = null);

/// <summary>
/// Ошибка протокола: код и сообщение.
/// </summary>
public sealed record ProtocolError(string Code, string Message);

/// <summary>
/// Причина закрытия прямого WebSocket.
/// </summary>
public sealed record PeerDisconnected(string Reason);

/// <summary>
/// Heartbeat сессии прямого соединения: порядковый номер, признак передачи
/// и время отправки.
/// </summary>
public sealed record HeartbeatMessage(long Sequence, bool Transmitting, DateTimeOffset SentAt);

/// <summary>
/// Запрос TX-lease с указанием, нужен ли режим настройки (tune).
/// </summary>
public sealed record TransmitRequestMessage(long LeaseId, bool Tune);
