/*
 * Checks VoiceClip, which gathers 16-bit PCM packets, resamples them to 16 kHz and decides when a
 * clip ends. It also covers the WAV writer and the helpers that clean a transcription reply and
 * its language code. Each test feeds packets with a time stamp and calls Take with the current
 * time. Take returns the clip as float samples or null, and Ended names why the clip ended.
 */
using System;
using System.Linq;
using Xunit;

namespace Strafchat.Tests;

public class VoiceClipTests
{
	// 16-bit little-endian PCM of the given samples.
	static byte[] Pcm(params short[] samples) => samples.SelectMany(s => new[] { (byte)s, (byte)(s >> 8) }).ToArray();

	// Seconds of 16 kHz audio: loud (RMS 0.1) or silent.
	static byte[] Audio(double seconds, bool loud) =>
		Pcm(Enumerable.Repeat(loud ? (short)3277 : (short)0, (int)Math.Round(seconds * VoiceClip.Rate)).ToArray());

	/// <summary>
	/// Passes the full byte count of the buffer as its length.
	/// </summary>
	static void Add(VoiceClip clip, byte[] pcm, float now, int rate = VoiceClip.Rate) => clip.Add(pcm, pcm.Length, rate, now);

	[Fact]
	public void A_clip_is_cut_at_the_8_s_limit_even_while_speaking()
	{
		var clip = new VoiceClip();
		Add(clip, Audio(7.98, true), 0f);
		Assert.Null(clip.Take(0f));
		Add(clip, Audio(0.02, true), 0.1f);
		// 7.98 s plus 0.02 s makes 8 s, which is 128000 samples at 16 kHz, and the clip is cut
		// even though the audio is loud throughout.
		Assert.Equal(128000, clip.Take(0.1f).Length);
		Assert.Equal("8 s limit", clip.Ended);
		// Take hands over the samples and leaves the clip empty.
		Assert.True(clip.Empty);
	}

	[Fact]
	public void A_clip_is_cut_at_a_07_s_pause_once_it_is_1_s_long()
	{
		var clip = new VoiceClip();
		Add(clip, Audio(1, true), 0f);
		Add(clip, Audio(0.68, false), 0.1f);
		Assert.Null(clip.Take(0.1f));
		Add(clip, Audio(0.02, false), 0.2f);
		// 1 s loud plus 0.7 s silent makes 1.7 s, or 27200 samples, so the whole pause stays in
		// the clip.
		Assert.Equal(27200, clip.Take(0.2f).Length);
		Assert.Equal("pause", clip.Ended);

		// Under 1 s in all, the same pause does not cut.
		var shortClip = new VoiceClip();
		Add(shortClip, Audio(0.28, true), 0f);
		Add(shortClip, Audio(0.7, false), 0.1f);
		// 0.28 s plus 0.7 s makes 0.98 s, under 1 s, so the pause does not end the clip.
		Assert.Null(shortClip.Take(0.1f));
		Assert.Null(shortClip.Ended);
		Assert.False(shortClip.Empty);
	}

	[Fact]
	public void A_clip_is_cut_when_packets_stop_for_06_s()
	{
		var clip = new VoiceClip();
		Add(clip, Audio(0.5, true), 1f);
		// 0.55 s after the last packet is not yet a gap, but 0.6 s is.
		Assert.Null(clip.Take(1.55f));
		// 0.5 s is 8000 samples.
		Assert.Equal(8000, clip.Take(1.6f).Length);
		Assert.Equal("packets stopped", clip.Ended);
	}

	[Fact]
	public void Fewer_than_15_loud_frames_give_no_clip_but_end_it()
	{
		var clip = new VoiceClip();
		Add(clip, Audio(0.28, true), 0f);
		Add(clip, Audio(0.2, false), 0f);
		// The gap ends the clip, but with so little loud audio it is dropped instead of returned.
		Assert.Null(clip.Take(1f));
		Assert.Equal("packets stopped", clip.Ended);
		Assert.True(clip.Empty);
	}

	[Fact]
	public void Add_resamples_to_16_kHz_by_interpolation()
	{
		var fast = new VoiceClip();
		Add(fast, Pcm(Enumerable.Range(0, 48000).Select(i => (short)(i % 3 == 0 ? 3000 : 9000)).ToArray()), 0f, 48000);
		var taken = fast.Take(1f);
		// Every third input sample comes through unchanged, so the output is all 3000 and holds
		// none of the 9000 values.
		Assert.Equal(16000, taken.Length);
		Assert.All(taken, s => Assert.Equal(3000 / 32768f, s));

		// 8 kHz: each input twice, the second halfway to the next; the last held flat.
		var slow = new VoiceClip();
		Add(slow, Pcm(Enumerable.Range(0, 8000).Select(i => (short)(i % 2 == 0 ? 2000 : 6000)).ToArray()), 0f, 8000);
		taken = slow.Take(1f);
		Assert.Equal(16000, taken.Length);
		Assert.Equal(new[] { 2000, 4000, 6000, 4000 }, taken.Take(4).Select(s => (int)Math.Round(s * 32768)));
		Assert.Equal(6000, (int)Math.Round(taken[^1] * 32768));
	}

	[Fact]
	public void Wav_writes_a_44_byte_header_and_clamped_samples()
	{
		var wav = VoiceClip.Wav(new[] { 0f, 0.5f, 2f, -2f });
		// Four samples are 8 data bytes after the 44-byte header, and the RIFF size at offset 4 is
		// the file length less 8.
		Assert.Equal(52, wav.Length);
		Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
		Assert.Equal(44, BitConverter.ToInt32(wav, 4));
		Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
		// A byte rate of 32000 is 16000 samples of two bytes each on one channel.
		Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
		Assert.Equal(8, BitConverter.ToInt32(wav, 40));
		// 0.5 scales to 16384, and out-of-range values clamp to 32767 and -32767, so the negative
		// side stops short of -32768.
		Assert.Equal(new short[] { 0, 16384, 32767, -32767 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)));
	}

	/// <summary>
	/// The trailing language code is dropped, and a phrase said only twice, or a reply that is only
	/// blank, gives null.
	/// </summary>
	[Theory]
	[InlineData("ok so we need help, we need help, we need help en", "ok so we need help")]
	[InlineData("go go go go\nen", "go")]
	[InlineData("ok so we need help we need help en", null)]
	[InlineData("   ", null)]
	public void Unloop_cuts_a_phrase_said_three_times_back_to_once(string reply, string expected) =>
		Assert.Equal(expected, VoiceClip.Unloop(reply));

	[Theory]
	[InlineData("hello there\nen", "hello there", "en")]
	[InlineData("Hallo zusammen. de", "Hallo zusammen.", "de")]
	[InlineData("hallo zusammen\ndeu", "hallo zusammen", "de")]
	[InlineData("hello there\nxx", "hello there", null)]
	[InlineData("hello there", "hello there", null)]
	[InlineData("-\nen", null, null)]
	[InlineData("Sorry, I cannot transcribe this audio.\nen", null, null)]
	// A refusal needs words from both lists.
	[InlineData("please help me\nen", "please help me", "en")]
	[InlineData("谢谢大家。zh", "谢谢大家。", "zh")]
	[InlineData("hello there en", "hello there en", null)]
	[InlineData("line one\nline two\nEN", "line one line two", "en")]
	public void Transcript_splits_the_words_from_the_language(string reply, string text, string language)
	{
		// A code on its own last line is split off and lowered, three-letter codes are shortened
		// and unknown ones dropped. A code at the end of a line counts only after punctuation, as
		// in "Hallo zusammen. de" or "谢谢大家。zh". Several lines are joined with spaces, and a bare
		// "-" or a refusal gives null.
		Assert.Equal(text, VoiceClip.Transcript(reply, out var heard));
		Assert.Equal(language, heard);
	}

	/// <summary>
	/// A line in Latin letters keeps the heard de, and kana turn a heard zh, or no code at all,
	/// into ja.
	/// </summary>
	[Theory]
	// Russian-only letters rule out Ukrainian: the detected language wins.
	[InlineData("uk", "мы были там вчера и это было очень хорошо", "ru")]
	// Over 11 letters without a Ukrainian mark is not Ukrainian; a language without marks passes.
	[InlineData("uk", "привет как дела сегодня", "ru")]
	[InlineData("bg", "привет как дела сегодня", "bg")]
	[InlineData("de", "where are you going now my friend", "de")]
	[InlineData("zh", "ありがとうございます", "ja")]
	[InlineData(null, "ありがとうございます", "ja")]
	public void SpokenLanguage_keeps_the_heard_code_only_when_the_letters_fit(string heard, string said, string expected) =>
		Assert.Equal(expected, VoiceClip.SpokenLanguage(heard, said));

	/// <summary>
	/// Three-letter codes shorten where a two-letter form exists, yue has none and stays as it is,
	/// and an unknown code gives null.
	/// </summary>
	[Theory]
	[InlineData("fra", "fr")]
	[InlineData("yue", "yue")]
	[InlineData("fr", "fr")]
	[InlineData("qqq", null)]
	public void TwoLetter_shortens_known_codes_and_drops_unknown_ones(string code, string expected) =>
		Assert.Equal(expected, VoiceClip.TwoLetter(code));
}
