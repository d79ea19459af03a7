using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using dorvefen.hydra_connect.Contracts;

namespace dorvefen.hydra_connect.Agent;
