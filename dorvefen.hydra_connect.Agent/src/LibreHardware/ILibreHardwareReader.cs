/*
 * Abstracts the hardware reader so callers get a snapshot, or null, per read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using dorvefen.hydra_connect.Agent.Hydra;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent.LibreHardware;

public interface ILibreHardwareReader
{
    LibreHardwareSnapshot? TryRead();
}
