/*
 * Runs one repository, on a new database file in the temp folder, through save, a second save that
 * must update rather than add, get by ID, list in insertion order and delete.
 */
using MelviTec.Data;
using MelviTec.Models;

namespace MelviTec.Tests;

public class PayloadRecordRepositoryTests
{
    private readonly PayloadRecordRepository _repository = new(Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db3"));

    [Fact]
    public async Task SavesGetsListsAndDeletes()
    {
        var first = new PayloadRecord { Type = "URI", Icon = "u", Payload = "https://a" };
        var second = new PayloadRecord { Type = "Text", Icon = "t", Payload = "b" };
        await _repository.SaveItemAsync(first);
        await _repository.SaveItemAsync(second);

        first.Payload = "https://c";
        // Saving an already saved record again must update it, so the list below still holds two
        // items.
        await _repository.SaveItemAsync(first);

        Assert.Equal(["https://c", "b"], (await _repository.ListAsync()).Select(r => r.Payload));
        Assert.Equal("b", (await _repository.GetAsync(second.ID))?.Payload);

        await _repository.DeleteItemAsync(first);

        Assert.Null(await _repository.GetAsync(first.ID));
        Assert.Equal([second.ID], (await _repository.ListAsync()).Select(r => r.ID));
    }
}
