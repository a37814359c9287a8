using System.Text;

namespace FlameSending.Tests;

/// <summary>
/// Writes a Whisper ggml model the worker can load: the real layout (hparams, mel filters,
/// vocabulary, every tensor the loader expects) with 8-wide random f16 weights, about 1 MB. Its
/// recognised text is meaningless.
/// </summary>
static class TinyWhisperModel
{
    const int Vocab = 51865, AudioContext = 1500, TextContext = 448, Mels = 80, State = 8;

    public static void Write(string path)
    {
        var random = new Random(1);
        using var output = new BinaryWriter(File.Create(path));
        output.Write(0x67676d6c);
        // n_vocab, n_audio_ctx, n_audio_state, n_audio_head, n_audio_layer, n_text_ctx,
        // n_text_state, n_text_head, n_text_layer, n_mels, ftype 1 (f16 weights).
        foreach (var value in new[] { Vocab, AudioContext, State, 1, 1, TextContext, State, 1, 1, Mels, 1 }) output.Write(value);
        output.Write(Mels);
        output.Write(201);
        for (var i = 0; i < Mels * 201; i++) output.Write(0.01f);
        // The loader fills the vocabulary up to n_vocab, but needs the token " ".
        string[] tokens = [" ", .. Enumerable.Range(33, 94).Select(c => ((char)c).ToString()), " the", " a", " and", " to", " of", " is", " it"];
        output.Write(tokens.Length);
        foreach (var token in tokens) { output.Write((uint)Encoding.UTF8.GetByteCount(token)); output.Write(Encoding.UTF8.GetBytes(token)); }

        void Tensor(string name, bool f16, params int[] dims)
        {
            output.Write(dims.Length);
            output.Write(name.Length);
            output.Write(f16 ? 1 : 0);
            foreach (var dim in dims) output.Write(dim);
            output.Write(Encoding.ASCII.GetBytes(name));
            for (long i = 0, count = dims.Aggregate(1L, (a, b) => a * b); i < count; i++)
            {
                var value = (float)(random.NextDouble() - 0.5) * 0.2f;
                if (f16) output.Write((Half)value); else output.Write(value);
            }
        }
        void Block(string prefix, bool cross)
        {
            Tensor(prefix + "mlp_ln.weight", false, State); Tensor(prefix + "mlp_ln.bias", false, State);
            Tensor(prefix + "mlp.0.weight", true, State, 4 * State); Tensor(prefix + "mlp.0.bias", false, 4 * State);
            Tensor(prefix + "mlp.2.weight", true, 4 * State, State); Tensor(prefix + "mlp.2.bias", false, State);
            foreach (var attention in cross ? new[] { "attn", "cross_attn" } : ["attn"])
            {
                Tensor(prefix + attention + "_ln.weight", false, State); Tensor(prefix + attention + "_ln.bias", false, State);
                Tensor(prefix + attention + ".query.weight", true, State, State); Tensor(prefix + attention + ".query.bias", false, State);
                Tensor(prefix + attention + ".key.weight", true, State, State);
                Tensor(prefix + attention + ".value.weight", true, State, State); Tensor(prefix + attention + ".value.bias", false, State);
                Tensor(prefix + attention + ".out.weight", true, State, State); Tensor(prefix + attention + ".out.bias", false, State);
            }
        }
        Tensor("encoder.positional_embedding", false, State, AudioContext);
        Tensor("encoder.conv1.weight", true, 3, Mels, State); Tensor("encoder.conv1.bias", false, 1, State);
        Tensor("encoder.conv2.weight", true, 3, State, State); Tensor("encoder.conv2.bias", false, 1, State);
        Tensor("encoder.ln_post.weight", false, State); Tensor("encoder.ln_post.bias", false, State);
        Block("encoder.blocks.0.", false);
        Tensor("decoder.positional_embedding", false, State, TextContext);
        Tensor("decoder.token_embedding.weight", true, State, Vocab);
        Tensor("decoder.ln.weight", false, State); Tensor("decoder.ln.bias", false, State);
        Block("decoder.blocks.0.", true);
    }
}
